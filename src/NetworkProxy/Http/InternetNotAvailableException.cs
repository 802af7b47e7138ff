using System;

namespace IXVEVO.NetworkProxy.Http
{
    /// <summary>
    /// Thrown when NetWorkIdentifierUtils reports no connection.
    /// </summary>
    public class InternetNotAvailableException : Exception
    {
        public InternetNotAvailableException(string message) : base(message)
        {
        }
    }
}

namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for errors on installation 
    /// </summary>
    public class InstallationException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public InstallationException(string message) : base(message)
        {
        }
    }
}

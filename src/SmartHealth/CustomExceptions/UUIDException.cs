namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for UUID errors 
    /// </summary>
    public class UUIDException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public UUIDException(string message) : base(message)
        {
        }
    }
}

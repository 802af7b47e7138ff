namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for Errors on Uninstall 
    /// </summary>
    public class UninstallException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public UninstallException(string message) : base(message)
        {
        }
    }
}

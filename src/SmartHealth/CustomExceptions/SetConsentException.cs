namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for errors when setting consent 
    /// </summary>
    public class SetConsentException : Exception
    {
        /// <summary>
        /// Thrown when the consent list is empty or a registry write fails.
        /// </summary>
        public SetConsentException(string message) : base(message)
        {
        }
    }
}

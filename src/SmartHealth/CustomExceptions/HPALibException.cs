namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for HPALib errors 
    /// </summary>
    public class HPALibException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public HPALibException(string message) : base(message)
        {
        }
    }
}

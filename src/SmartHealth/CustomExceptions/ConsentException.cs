namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for registry / consent errors 
    /// </summary>
    public class ConsentException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public ConsentException(string message) : base(message)
        {
        }
    }
}

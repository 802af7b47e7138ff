namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for unmet requirements 
    /// </summary>
    public class RequirementsNotMetException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public RequirementsNotMetException(string message) : base(message)
        {
        }
    }
}

namespace IXVEVO.SmartHealth.CustomExceptions
{
    using System;

    /// <summary>
    /// Exception class for enabled Sure Run persistence 
    /// </summary>
    public class SureRunPersistenceEnabledException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public SureRunPersistenceEnabledException(String message) : base(message)
        {
        }
    }
}

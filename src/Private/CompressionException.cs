/*
 * Exception that carries a maintenance result next to its message and optional inner exception, so
 * a handler can read the outcome.
 */
namespace DatabaseMaintenance.Private
{
    using System;

    internal class CompressionException : Exception
    {
        public CompressionException(MaintenanceResult maintenanceResult, string message, Exception innerException = null)
            : base(message, innerException)
        {
            this.MaintenanceResult = maintenanceResult;
        }

        public MaintenanceResult MaintenanceResult { get; }
    }
}

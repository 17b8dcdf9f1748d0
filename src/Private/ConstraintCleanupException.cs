/*
 * Thrown by the foreign key cleanup when the database reports an error, which it wraps.
 */
namespace DatabaseMaintenance.Private
{
    using System;

    internal class ConstraintCleanupException : Exception
    {
        public ConstraintCleanupException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

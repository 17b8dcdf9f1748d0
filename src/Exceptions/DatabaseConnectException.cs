/*
 * Defines an exception that carries a message and an optional inner exception, which defaults to
 * null.
 */
#region Imports

using System;

#endregion

namespace DatabaseMaintenance.Exceptions
{
    public class DatabaseConnectException : Exception
    {
        public DatabaseConnectException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

/*
 * Defines an exception that carries a message plus a database file path, which is set only in the
 * constructor and exposed read-only through DbFilePath.
 */
#region Imports

using System;

#endregion

namespace DatabaseMaintenance.Exceptions
{
    public class DatabaseNotFoundException : Exception
    {
        public DatabaseNotFoundException(string message, string dbFilePath) : base(message)
        {
            DbFilePath = dbFilePath;
        }

        public string DbFilePath { get; }
    }
}

// Stand-in for the maker's core library: the exception filter that its callers use in catch clauses.
using System.Threading;

namespace System
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// False for exceptions that leave the process in no state to go on.
        /// </summary>
        public static bool IsNotFatal(this Exception exception)
        {
            return exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException or ThreadAbortException);
        }
    }
}

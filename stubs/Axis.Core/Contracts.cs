// Stand-in for the maker's core library (Axis.Core.Contracts).
using System;
using Axis.Core.Logging;

namespace Axis.Core.Contracts
{
    public static class Asserter
    {
        public static void Requires(bool condition, string message)
        {
            if (!condition)
            {
                throw FailException(message);
            }
        }

        /// <summary>
        /// Returns the exception for the caller to throw.
        /// </summary>
        public static Exception FailException(string message)
        {
            return new InvalidOperationException("Assertion failed: " + message);
        }

        /// <summary>
        /// Reports the failed assertion and returns, so the caller goes on.
        /// </summary>
        public static void Fail(string message)
        {
            Log.Error("Assertion failed: " + message);
        }
    }
}

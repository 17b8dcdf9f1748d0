// Stand-in for the maker's core library (Axis.Core.Threading).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Axis.Core.Threading
{
    /// <summary>
    /// The progress sink that callers hand in.
    /// </summary>
    public interface IPartialResult<in T>
    {
        void Report(T value);
    }

    public static class LongRunningTask
    {
        public static Task Run(Action action)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}

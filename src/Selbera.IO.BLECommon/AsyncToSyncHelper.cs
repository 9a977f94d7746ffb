/*
 * Runs an async call on the thread pool and blocks the caller for at most timeout milliseconds.
 * The overloads take one to four arguments. Those with a result return it through Wait, which
 * gives default when time runs out, so a null or zero result may mean a timeout or a real answer.
 * The call is not cancelled on timeout and keeps running in the background.
 */
using System;
using System.Threading.Tasks;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// 异步转同步：在线程池上运行调用，最多等待timeout毫秒
    /// </summary>
    public static class AsyncToSyncHelper
    {
        public static void AsyncToSync<T1>(Func<T1, Task> func, T1 arg1, int timeout)
        {
            // Returns nothing, so a timeout can't be told apart from completion; if the call
            // throws, Wait throws an AggregateException.
            Task.Run(() => func(arg1)).Wait(timeout);
        }

        public static TResult AsyncToSync<T1, TResult>(Func<T1, Task<TResult>> func, T1 arg1, int timeout)
        {
            return Wait(Task.Run(() => func(arg1)), timeout);
        }

        public static TResult AsyncToSync<T1, T2, TResult>(Func<T1, T2, Task<TResult>> func, T1 arg1, T2 arg2, int timeout)
        {
            return Wait(Task.Run(() => func(arg1, arg2)), timeout);
        }

        public static TResult AsyncToSync<T1, T2, T3, TResult>(Func<T1, T2, T3, Task<TResult>> func, T1 arg1, T2 arg2, T3 arg3, int timeout)
        {
            return Wait(Task.Run(() => func(arg1, arg2, arg3)), timeout);
        }

        public static TResult AsyncToSync<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, Task<TResult>> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4, int timeout)
        {
            return Wait(Task.Run(() => func(arg1, arg2, arg3, arg4)), timeout);
        }

        /// <summary>
        /// The call's result, or default when the time runs out first.
        /// </summary>
        private static TResult Wait<TResult>(Task<TResult> task, int timeout)
        {
            // If the call has already failed, task.Wait throws an AggregateException instead of
            // returning.
            return task.Wait(timeout) ? task.Result : default(TResult);
        }
    }
}

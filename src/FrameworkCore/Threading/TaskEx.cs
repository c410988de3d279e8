using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Asimov.FrameworkCore.Threading
{
    /// <summary>
    /// The Begin/End pattern over tasks: the work runs on a task whose AsyncState is the state, and
    /// the callback is called when it completes. The work always goes to the thread pool, whatever
    /// scheduler the caller runs on.
    /// </summary>
    public static class TaskEx
    {
        public static IAsyncResult Begin(Action<object> action, AsyncCallback callback, object state)
        {
            return WithCallback(Task.Factory.StartNew(action, state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default), callback);
        }

        public static IAsyncResult Begin<T>(Func<object, T> func, AsyncCallback callback, object state)
        {
            return WithCallback(Task.Factory.StartNew(func, state, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default), callback);
        }

        /// <summary>
        /// Waits for the work and throws its own exception, not an AggregateException.
        /// </summary>
        public static void End(IAsyncResult result)
        {
            ((Task) result).GetAwaiter().GetResult();
        }

        public static T End<T>(IAsyncResult result)
        {
            return ((Task<T>) result).GetAwaiter().GetResult();
        }

        private static Task WithCallback(Task task, AsyncCallback callback)
        {
            if (callback != null)
                task.ContinueWith(completed => callback(completed), TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }
    }
}

using System;
using System.Runtime.ExceptionServices;

namespace Torritix.Asimov.FrameworkCore
{
    /// <summary>
    /// The outcome of an operation: a success flag with its value, or the exception that took
    /// their place.
    /// </summary>
    public readonly struct FlagResult<T>
    {
        public bool IsSucceeded { get; }

        /// <summary>
        /// The value; default when an exception is held.
        /// </summary>
        public T Value { get; }

        public Exception Exception { get; }

        public bool IsValue => Exception == null;

        public FlagResult(bool isSucceeded, T value)
        {
            IsSucceeded = isSucceeded;
            Value = value;
            Exception = null;
        }

        public FlagResult(Exception exception)
        {
            IsSucceeded = false;
            Value = default;
            Exception = exception;
        }

        public bool Is<TException>() where TException : Exception
        {
            return Exception is TException;
        }

        public void ThrowIfException()
        {
            if (Exception != null)
                Throw();
        }

        /// <summary>
        /// Throws the held exception with its own stack trace. The return type lets a caller
        /// write <c>throw result.Throw();</c>, so the compiler sees the branch end.
        /// </summary>
        public Exception Throw()
        {
            ExceptionDispatchInfo.Capture(Exception).Throw();
            return Exception;
        }
    }
}

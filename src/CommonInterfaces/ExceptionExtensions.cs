using System;
using System.Threading;

namespace S7O.CommonInterfaces
{
    /// <summary>
    /// Helpers for exception handling.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// True for the exceptions that leave the process in a state where it must not go on.
        /// </summary>
        public static bool IsFatal(this Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is ThreadAbortException
                || exception is AccessViolationException
                || exception is StackOverflowException;
        }
    }
}

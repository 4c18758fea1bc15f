/*
 * Carries the outcome of an asynchronous operation as event data: an exception with a log file
 * path on failure or, in the generic form, a typed result.
 */
using System;
namespace Belvetra.FutonWriter.Models
{
    public class AsyncArgs : EventArgs
    {
        public AsyncArgs() { }
        public AsyncArgs(Exception exception, string logFile)
        {
            this.Exception = exception;
            this.LogFile = logFile;
        }
        public Exception Exception { get; private set; }
        public string LogFile { get; private set; }
    }

    public class AsyncArgs<T> : AsyncArgs
    {
        /// <summary>
        /// An instance built from a result leaves Exception and LogFile null.
        /// </summary>
        public AsyncArgs(T result) { this.Result = result; }
        public AsyncArgs(Exception exception, string logFile) : base(exception, logFile) {}
        public T Result { get; private set; }
    }
}

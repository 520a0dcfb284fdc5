/*
 * Sends the shared logging interface's calls to Android's system log, using each call's module
 * name as the log tag and passing format and arguments through unchanged.
 */
using System;
using System.Runtime.CompilerServices;

using Android.Util;

using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Android.PrxLog
{
    public class AndroidLogger : IPrxLog
    {
        /// <summary>
        /// The threadId parameter is not written to the log by any of these methods.
        /// </summary>
        public void WriteError(string module, int threadId, string format, params object[] arguments)
        {
            Log.Error(module, format, arguments);
        }

        public void WriteDebug(string module, int threadId, string format, params object[] arguments)
        {
            Log.Debug(module, format, arguments);
        }

        public void WriteInfo(string module, int threadId, string format, params object[] arguments)
        {
            Log.Info(module, format, arguments);
        }

        public void WriteWarning(string module, int threadId, string format, params object[] arguments)
        {
            Log.Warn(module, format, arguments);
        }

        public void WriteException(string module, int threadId, Exception ex)
        {
            // Exceptions are logged at error level as the message, a blank line, then the stack
            // trace.
            Log.Error(module, "Exception: {0}\n\n{1}", ex.Message, ex.StackTrace);
        }

        public IntPtr LoggerContext { get; set; }

    }
}

// Stand-in for the maker's IRISCommon logging library: PrintLog.LogServer appends each message,
// time-stamped, to a log file beside the program.
using System;
using System.IO;

namespace IRISCommon.PrintManager
{
    public static class PrintLog
    {
        private static readonly object fileLock = new object();
        private static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintLog.log");

        public static void LogServer(string message)
        {
            // The worker and timer threads log at the same time as the UI thread.
            lock (fileLock)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
    }
}

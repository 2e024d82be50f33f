/*
 * Gives the library one shared logger. Its level methods differ only in the level word, the host
 * text and whether an exception is attached, and every one of them ends in the private Write,
 * which builds the line and hands it to Trace. Callers reach it through Instance.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace DLC.ConfigUtility.Common
{
    /// <summary>
    /// The library's log. Each entry is one line (time, level, host, message and exception) written
    /// through System.Diagnostics.Trace, so the host program chooses where it goes.
    /// </summary>
    public class DLCUtilLogger
    {
        /// <summary>
        /// Created once when the type is initialised; the private constructor below keeps other
        /// code from making a second logger.
        /// </summary>
        private static readonly DLCUtilLogger instance = new DLCUtilLogger();

        private DLCUtilLogger()
        {
        }

        public static DLCUtilLogger Instance
        {
            get { return instance; }
        }

        public void Info(string message)
        {
            Write("INFO", string.Empty, message, null);
        }

        public void WriteServerDebug(string host, string message)
        {
            Write("DEBUG", host, message, null);
        }

        public void WriteServerInfo(string host, string message)
        {
            Write("INFO", host, message, null);
        }

        /// <summary>
        /// The values are appended to the message.
        /// </summary>
        public void WriteServerInfo(string host, string message, params object[] args)
        {
            // The args are joined with single spaces and appended with no separator, so message
            // "Count:" with args 3 and 4 logs "Count:3 4"; a null array appends nothing.
            Write("INFO", host, message + string.Join(" ", args ?? new object[0]), null);
        }

        public void WriteServerWarn(string host, string message)
        {
            Write("WARN", host, message, null);
        }

        public void WriteServerError(string host, string message)
        {
            Write("ERROR", host, message, null);
        }

        public void WriteServerError(string host, string message, Exception exception)
        {
            Write("ERROR", host, message, exception);
        }

        public void WriteServerError(string host, string message, string detail, Exception exception)
        {
            Write("ERROR", host, message + detail, exception);
        }

        private static void Write(string level, string host, string message, Exception exception)
        {
            // The time is local and the culture invariant. An empty host still prints as "[]", and
            // an exception follows " | " as its full ToString text.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}",
                DateTime.Now, level, host, message, exception == null ? string.Empty : " | " + exception);
            // Removing carriage returns and turning line feeds into spaces keeps a multi-line
            // stack trace on one trace line.
            Trace.WriteLine(line.Replace("\r", string.Empty).Replace("\n", " "));
        }
    }
}

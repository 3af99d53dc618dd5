/*
 * Writes timestamped lines to MCCRS.log in the TEMP folder. ClearLog replaces the file with a
 * single creation line, LogMessage appends one line, and the LogError overloads append the
 * message, the inner message and the stack trace as separate lines. Errors writing the file are
 * swallowed and do not reach callers.
 */
using System;
using System.IO;

namespace PELRAVEL.CommandCenter.RemoteServer
{
    class MCCRSLogger
    {
        /// <summary>
        /// Built once, when the class is first used; if TEMP is unset, the null joins as empty and
        /// the path becomes \MCCRS.log on the current drive.
        /// </summary>
        static readonly string LOG_FILENAME = Environment.GetEnvironmentVariable("TEMP") + "\\MCCRS.log";
        static bool isDebug = false;

        public static bool IsDebug
        {
            get { return isDebug; }
            set { isDebug = value; }
        }

        public static void ClearLog()
        {
            string logText = string.Format("{0}: {1}\r\n",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                "Creating MCCRS Log File");
            try
            {
                File.WriteAllText(LOG_FILENAME, logText);
            }
            catch
            {
                //do nothing
            }
        }

        public static void LogMessage(string msg)
        {
            // Each line starts with local time as year-month-day hour:minute:second.milliseconds
            // on a 24-hour clock, then a colon and the text, and ends with CRLF.
            msg = string.Format("{0}: {1}\r\n",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), 
                msg);
            try
            {
                File.AppendAllText(LOG_FILENAME, msg);
            }
            catch
            {
                //do nothing
            }
        }

        public static void LogError(Exception ex)
        {
            LogMessage(ex.Message);
            if (ex.InnerException != null)
                LogMessage(ex.InnerException.Message);
            if(ex.StackTrace != null)
                LogMessage(ex.StackTrace);
        }

        public static void LogError(Exception ex, string msg)
        {
            // Writes the caller's context line before the exception details.
            LogMessage(msg);
            LogMessage(ex.Message);
            if (ex.InnerException != null)
                LogMessage(ex.InnerException.Message);
            if (ex.StackTrace != null)
                LogMessage(ex.StackTrace);
        }
    }
}

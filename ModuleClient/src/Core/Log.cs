/*
 * Writes timestamped log lines to the System.Diagnostics Trace listeners, labelling each line
 * Info, Warning or Error from an integer level.
 */
using System;
using System.Diagnostics;

namespace ModuleClient.Core
{
    public static class Log
    {
        /// <summary>
        /// Уровни сообщений, приводимые к уровню WriteLog.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// These values match the LogType constants, so a cast such as
            /// (int)Log.MessageType.Warning gives the same label.
            /// </summary>
            Mandatory = 0,
            Warning = 1,
            Critical = 2
        }

        /// <summary>
        /// Уровни сообщений, передаваемые в WriteLog напрямую.
        /// </summary>
        public static class LogType
        {
            public const int Warning = 1;
            public const int Error = 2;
        }

        /// <summary>
        /// Level 1 gives Warning and level 2 gives Error. Any other value, including the default 0,
        /// gives Info. For example, WriteLog("x", 2) traces "&lt;now&gt; Updater Error: x".
        /// </summary>
        public static void WriteLog(string message, int level = 0)
        {
            string lvl = " Info: ";
            switch (level)
            {
                case LogType.Warning:
                    lvl = " Warning: ";
                    break;
                case LogType.Error:
                    lvl = " Error: ";
                    break;
            }
            Trace.WriteLine(DateTime.Now + " Updater" + lvl + message);
        }
    }
}

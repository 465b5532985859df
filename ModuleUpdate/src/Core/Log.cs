/*
 * Writes timestamped messages to System.Diagnostics.Trace with a level prefix: 1 gives Warning, 2
 * gives Error, and any other value gives Info.
 */
using System;
using System.Diagnostics;

namespace ModuleUpdate.Core
{
    public static class Log
    {
        public const int LogWarning = 1;
        public const int LogError = 2;
        /// <summary>
        /// Has the same value as LogError, so fatal messages print with the Error prefix.
        /// </summary>
        public const int LogFatalError = 2;

        public static void WriteLog(string message, int level = 0)
        {
            var prefix = " Info: ";
            switch (level)
            {
                case LogWarning:
                    prefix = " Warning: ";
                    break;
                case LogError:
                    prefix = " Error: ";
                    break;
            }

            Trace.WriteLine(DateTime.Now + " Updater" + prefix + message);
        }
    }
}

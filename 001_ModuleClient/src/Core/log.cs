using System;
using System.Diagnostics;

namespace ModuleClient.Core
{
    public static class Log
    {
        public static void WriteLog(string message, int level = 0)
        {
            string lvl = " Info: ";
            switch (level)
            {
                case 1:
                    lvl = " Warning: ";
                    break;
                case 2:
                    lvl = " Error: ";
                    break;
            }
            Trace.WriteLine(DateTime.Now + " Updater" + lvl + message);
        }
    }
}

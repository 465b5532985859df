/*
 * Makes relative paths resolve from the executable's folder at startup.
 */
using System;

namespace UpdateServer
{
    public partial class App
    {
        public App()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}

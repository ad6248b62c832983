using System;
using System.Windows;
using MMLibL;

namespace MMLibM
{
    public static class Shutdown
    {
        /// <summary>
        /// Ends the process with the exit code. It does not return, so a window closed in its
        /// constructor is never shown afterwards.
        /// </summary>
        public static void ExitApplication(Window window, int exitCode)
        {
            LogToFile.LogActivity($"{Variables.traceLocale}: application ended with exit code {exitCode}");
            Environment.Exit(exitCode);
        }
    }
}

using System;
using System.IO;
using System.Linq;

namespace MMLibL
{
    /// <summary>
    /// The program's activity log: a Logs folder beside the executable, one file a day.
    /// </summary>
    public static class LogToFile
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// Appends the line, time-stamped, to today's log file.
        /// </summary>
        public static void LogActivity(string line)
        {
            lock (logLock)
            {
                string folder = Path.Combine(AppContext.BaseDirectory, "Logs");
                string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "MMConfigurator");
                string file = Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd}.log");

                Directory.CreateDirectory(folder);

                // a new day's file: drop the oldest beyond the limit first
                if (!File.Exists(file))
                {
                    var oldFiles = Directory.GetFiles(folder, name + "_*.log").OrderBy(f => f).ToList();
                    for (int i = 0; i < oldFiles.Count - (Constants.logFileCountLimit - 1); i++)
                    {
                        File.Delete(oldFiles[i]);
                    }
                }

                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}{Environment.NewLine}");
            }
        }
    }
}

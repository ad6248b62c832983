using System.Collections.Generic;
using System.Windows;

namespace ObbeVel
{
    /// <summary>
    /// Start of the program: the first argument other than "nested" names the application, the
    /// next one the executable.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            List<string> keywords = new List<string>();
            foreach (string arg in e.Args)
            {
                // "nested" is read by ConfigWindow.ReadCommandLine itself
                if (arg.ToLower() != "nested")
                {
                    keywords.Add(arg);
                }
            }

            string applicationKeyword = keywords.Count > 0 ? keywords[0] : Constants.applicationKeyword;
            string executableKeyword = keywords.Count > 1 ? keywords[1] : "";

            ConfigWindow window = new ConfigWindow(null, applicationKeyword, executableKeyword);
            window.Show();
        }
    }
}

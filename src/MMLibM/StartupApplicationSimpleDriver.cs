/*
 * Runs the first steps of a program's start: logs the start line, replaces the shared web service
 * session with a new one, and checks the configured service address, reporting the outcome in a
 * return model.
 */
using System;
using System.Windows;
using MMLibL;

namespace MMLibM
{
    public class StartupApplicationReturnModel
    {
        /// <summary>
        /// ReturnStatus starts false, so any early return reports failure.
        /// </summary>
        public bool ReturnStatus { get; set; } = false;
        public string FailedLocation { get; set; } = "";
    }

    /// <summary>
    /// Sets up a program's start: its log, a fresh web service session, and the service address.
    /// </summary>
    public class StartupApplicationSimpleDriver
    {
        public StartupApplicationReturnModel LetsGo(Window window, string applicationKeyword, string executableKeyword,
            string applicationName, string executableName, bool fullStartup)
        {
            StartupApplicationReturnModel appReturn = new StartupApplicationReturnModel();

            LogToFile.LogActivity($"{applicationName} - {executableName} ({applicationKeyword}/{executableKeyword}) started");

            MMLibW.Variables.sessionCommon = new MMLibW.WebServiceCommonModel();

            Uri? endpoint;
            // The address must parse as absolute and use http or https; an ftp address, for
            // example, fails with location (1001).
            if (!Uri.TryCreate(MMLibW.Constants.webEndpoint, UriKind.Absolute, out endpoint) ||
                (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            {
                LogToFile.LogActivity($"Web service address is not valid: {MMLibW.Constants.webEndpoint}");
                appReturn.FailedLocation = "(1001)";
                return appReturn;
            }

            appReturn.ReturnStatus = true;
            return appReturn;
        }
    }
}

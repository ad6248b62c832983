/*
 * Holds process-wide state as static fields that any code can read and write, so the order in
 * which callers assign them matters. Defaults mean "not yet set": -1 for ids, empty strings, empty
 * lists and false flags, except configurationBackout, which starts true.
 */
using System.Collections.Generic;
using MMLibD;

namespace ObbeVel
{
    /// <summary>
    /// These variables are expected to change during development and probably should be at 0 or NULL when in final form.
    /// </summary>

    public static class Variables
    {
        /// <summary>
        /// Null until assigned; its type is the reply model that WebCall.InstallationService fills.
        /// </summary>
        public static WebServiceInstallationReturnModel installationProfile;
        public static int exitCode = 0;
        public static bool configurationFailed = false;
        /// <summary>
        /// TryAgainDialog sets this to true only after the user confirms the abort prompt.
        /// </summary>
        public static bool configurationAborted = false;
        public static bool customConfiguration = false;
        public static bool configurationBackout = true;

        public static string installApplicationKeyword = "";
        /// <summary>
        /// -1 marks that no application has been chosen yet, like licenseTypeId below.
        /// </summary>
        public static int installApplicationId = -1;
        public static List<int> relevantApplicationId = new List<int>();
        public static bool applicationUsesDatabase = false;

        public static string licenseTypeKeyword = "";
        public static int licenseTypeId = -1;

        public static List<int> installExecutableId = new List<int>();
        public static List<string> installExecutableKeyword = new List<string>();

        public static bool returnSaved = false;
        public static string returnMessage = "";

        public static bool mmDatabaseExists = false;
        public static bool mmMainExists = false;

        public static bool mmAutomation = false;
        public static bool p2pClient = false;
        public static bool p2pIntegration = false;

        public static bool useOtherDatabaseServer = false;
        public static string databaseServer = "";
        public static string databaseName = "";
        public static string databaseUserId = "";
        public static string databasePassword = "";

        public static string connectionString = "";
    }
}

using System;
using System.IO;
using System.Reflection;

namespace ObbeVel
{
    /*
     * The constants in this module are  NOT  expected to change from version to version.
     * Variables which may change within the same version belong in Variables.cs
    */

    public static class Constants
    {
        public const string rights = "All Rights Reserved";
        public const string trademark = "'DalraDor', 'DalraDor Installer' and 'DalraDor Configurator' are trademarks of DalraDor LLC";
        public const string trademark2 = "Displayed products are trademarks of their respective companies";

        public const string applicationKeyword = "mmsupport";
        public const string executableKeyword =  "MMConfigurator";
        public const string debugOrRelease = "Release";
        public const string debugDisplay = "";
        public static string copyright = "Copyright © DalraDor LLC";
        public static string applicationName = "DalraDor Support";
        public static string executableName = "MM Configurator";
        /// <summary>
        /// Taken from the executable's last write time, so the date changes whenever the file is
        /// rebuilt or touched.
        /// </summary>
        public static DateTime appDateTime = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
        public static string applicationDate = appDateTime.ToString();
        public static decimal version = 1.0m;
        public static decimal release = 1.0m;
        /// <summary>
        /// Must follow appDateTime, because static initializers run in text order; the call also
        /// overwrites version and release through the out parameters, so the 1.0 values above only
        /// hold until this line runs.
        /// </summary>
        public static string versionRelease = MMLibM.Functions.VersionReleaseString(appDateTime, out version, out release);

        //technically, these do not seem to be constants, but they are never used or redefined.  It is just as easy to build
        //  a connection string with concatenation as it would be with a Format; so... concatenation is the method of choice.
        public const string csDataSource = "Data Source=";
        /// <summary>
        /// Each connection string fragment is concatenated directly with its value, so every value
        /// after the first needs its own trailing ';' supplied by the code that builds the string.
        /// </summary>
        public const string csInitialCatalog = "Initial Catalog=";
        /// <summary>
        /// Integrated Security is always False here, so a User id and Password must always be
        /// supplied for a connection to open.
        /// </summary>
        public const string csIntegratedSecurity = "Integrated Security=False;";
        public const string csUserId = "User id=";
        public const string csPassword = "Password=";

        //primary user ID and password provide a safety valve for users or servers, provided they are running approved
        //  DalraDor installations, to continued access to the database.  It allows the user to create the databases
        //  themself in the event of some unabling to use the part of installation that does that.  It also allows the
        //  streamlined connection string creation, since a password is always specified.
        public const string primaryUserId =   "dalrador1";
        /// <summary>
        /// Together with primaryUserId, this lets a connection string always carry credentials:
        /// the setting MM_PRIMARY_PASSWORD, else the default.
        /// </summary>
        public static string primaryPassword = Environment.GetEnvironmentVariable("MM_PRIMARY_PASSWORD") ?? "<password>";

        //applications keywords match the 'Applications' table keyword that describe the possible applications discussed within
        //the DalraDor  installation process
        public const string genericKeyword = "generic";
        /// <summary>
        /// Holds the same text as applicationKeyword; the two are kept separately, so changing one
        /// does not change the other.
        /// </summary>
        public const string supportKeyword = "mmsupport";
        public const string automationKeyword = "mmautomation";
        public const string p2pIntegrationKeyword = "p2pintegration";
        public const string backupRestoreKeyword = "mmbackuprestore";

        //the default (but not apriori known (by the webserver) database objects for each of the peer databases created by a
        // a successful DalraDor independent data base creation
        public const string defaultDbInstance = "SQLEXPDALRADOR1";
        public const string defaultDbMain = "MMMain";
        public const string defaultDbAutomation = "MMAutomation";
        public const string defaultDbP2PClient = "P2PClient";
        public const string defaultDbP2PIntegration = "P2PIntegration";

        //profile strings... these can be changed to check for different strings one or more
        public const string profileDatabaseKeyword = "database";

        public const string abortTitle = "Abort Installation?";
        public const string abortMessage = "The installation is incomplete. Are you sure you want to interrupt it and end?";
        public const string exceptionLine = "* * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *";
        public const string tryAgainMessage = "The SQL Server installation was not successful. Do you want to try again?";
    }
}

/*
 * Drives a one-shot application configuration wizard in a WPF window. Once the window first
 * renders, it runs a fixed sequence of steps on the UI thread: it records where the program lives,
 * looks up application ids and an installation profile through web calls, and asks the user for a
 * default or custom setup. It then makes sure a local SQL Server instance exists, creates and
 * upgrades databases, and writes per-executable startup files. The steps share state through the
 * static Variables class, and each step reports trouble by setting configurationFailed or
 * configurationAborted, which the caller checks before going on. Progress goes to a log file and a
 * scrolling text box through AddToLog, which pumps the message loop so the window repaints during
 * the long synchronous work. When the run ends, the Finish or Abort button is shown, and closing
 * the window exits with Variables.exitCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using MMLibD;
using MMLibL;
using MMLibM;

#pragma warning disable CS1591
#pragma warning disable CS8602
#pragma warning disable CS8604

namespace ObbeVel
{
    public partial class ConfigWindow :
        WindowBase
    {
        /// <summary>
        /// Set to true whenever the code closes the window itself or the run has finished. While it
        /// is false, Window_Closing treats a close as a user abort and asks for confirmation.
        /// </summary>
        private bool isClosing = false;
        /// <summary>
        /// Checked by Window_Activated: while true, an activation only resets trace state; when
        /// false, the next activation shows the pending home-returning message.
        /// </summary>
        private bool isVisible = true;
        private Window inParent;
        private string inApplicationKeyword;
        private string inExecutableKeyword;
        /// <summary>
        /// Set by ReadCommandLine when any argument equals "nested" in any letter case.
        /// DuplicateRun uses it to give an earlier instance time to end.
        /// </summary>
        private bool nestedRun;
        private string myName = "ConfigWindow";
        /// <summary>
        /// All command-line arguments after the executable path, each followed by a space, kept for
        /// logging.
        /// </summary>
        private string argLine = "";
        /// <summary>
        /// Holds the full text shown in textStatus; AddToLog appends to it and rewrites the text
        /// box from it on every call.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder();
        /// <summary>
        /// Last line passed to AddToLog, used to drop an immediate repeat and to avoid stacking
        /// blank separator lines.
        /// </summary>
        private string prevLine = "";
        /// <summary>
        /// Created in ListDatabasesInstances and reused by InstallDalraDorSqlInstance for its
        /// rescan, so the listing has to run first; DefaultConfiguration keeps that order.
        /// </summary>
        private DbLookupInstanceFunctions? serverFunc;
        /// <summary>
        /// Instance names found by the registry search; after ListDatabasesInstances they are
        /// sorted with repeats removed.
        /// </summary>
        private List<string> dbServers = new List<string>();
        private WebCall webCall = new WebCall();

        private const string abortedMsg = "Configuration aborted by user request!";

        #region Startup portion

        /// <summary>
        /// Hooks global exception handlers, reads the command line and stops early on a duplicate
        /// process or a failed startup call. In both of those cases isClosing is set before Close,
        /// so Window_Closing skips the abort prompt. The configuration work itself waits for
        /// Window_ContentRendered.
        /// </summary>
        public ConfigWindow(Window parent, string applicationKeyword, string executableKeyword = "")
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers only report and log: one covers exceptions reported through the
            // Windows Forms message loop, the other any unhandled exception in the AppDomain.
            System.Windows.Forms.Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            InitializeComponent();

            // remember info

            inParent = parent;
            inApplicationKeyword = applicationKeyword;
            inExecutableKeyword = executableKeyword;

            // show messages

            this.labelLegal1.Content = $"{Constants.copyright}  -  {Constants.rights}";
            this.labelLegal2.Content = Constants.trademark;

            // initialize 

            MMLibM.Variables.traceLocale = "ConfigWindow";
            MMLibD.Variables.clientIsWindowsApp = true;

            // start up

            ReadCommandLine();
            // ReadCommandLine has to run first, because DuplicateRun depends on the nestedRun flag
            // it sets.
            if (DuplicateRun())
            {
                AddToLog($"Command line = {argLine}", false);
                AddToLog("Duplicate run, will shut down", false);
                this.isClosing = true;
                this.Close();
                return;
            }

            // set up the connection

            var appReturn = new StartupApplicationSimpleDriver().LetsGo(
                this, Constants.applicationKeyword, Constants.executableKeyword,
                Constants.applicationName, Constants.executableName, false);
            if (!appReturn.ReturnStatus)
            {
                // An empty FailedLocation is replaced with a fixed marker, so the message always
                // ends with some location text.
                string location = appReturn.FailedLocation == "" ? "(####)" : appReturn.FailedLocation;
                MMLibM.MessageBox.Show(this, $"Application startup failed! Contact your administrator.  {location}");

                this.isClosing = true;
                this.Close();
                return;
            }

            // ready to go

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Both end buttons stay hidden until Window_ContentRendered shows one of them for
            // success or failure.
            this.buttonFinish.Visibility = Visibility.Hidden;
            this.buttonAbort.Visibility = Visibility.Hidden;

            this.imagePageLogo.Visibility = Visibility.Hidden;

            MMLibL.Constants.logFileCountLimit = 999999;

            // An empty message hides the status label; see ShowMessage.
            ShowMessage("", true);
        }

        /// <summary>
        /// Shows the exception message in a Windows Forms message box and on the console, then
        /// writes it and two fixed lines to the activity log; the application is not closed here.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            string messageToShow = $"{e.Exception.Message} Please see application log and contact support.";
            System.Console.WriteLine(messageToShow);
            System.Windows.Forms.MessageBox.Show(messageToShow, "Unhandled Thread Exception");

            MMLibL.LogToFile.LogActivity(messageToShow);
            MMLibL.LogToFile.LogActivity("An error was encountered; please contact support");
            MMLibL.LogToFile.LogActivity("*** Fatal Error ***");
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string messageToShow = $"{(e.ExceptionObject as Exception).Message} Please see application log and contact support.";
            System.Console.WriteLine(messageToShow);
            System.Windows.Forms.MessageBox.Show(messageToShow, "Unhandled UI Exception");

            MMLibL.LogToFile.LogActivity(messageToShow);
            MMLibL.LogToFile.LogActivity("An error was encountered; please contact support");
            MMLibL.LogToFile.LogActivity("*** Fatal Error ***");
        }

        /// <summary>
        /// Builds argLine from every argument except index 0, the executable path, and sets
        /// nestedRun. Example: the arguments "App.exe Nested x" give argLine "Nested x " and
        /// nestedRun true, since the match ignores case.
        /// </summary>
        private void ReadCommandLine()
        {
            // read command line for info

            string[]? args = Environment.GetCommandLineArgs();
            if (args == null || args.Length <= 1)
            {
                return;
            }

            for (int i = 1; i < args.Length; ++i)
            {
                argLine += $"{args[i]} ";
            }

            // look for nested runs

            for (int i = 1; i < args.Length; ++i)
            {
                if (args[i].ToLower() == "nested")
                {
                    this.nestedRun = true;
                }
            }
        }

        /// <summary>
        /// Returns true when more than one process carries this executable's file name, the current
        /// process included. For a nested run that sees another instance, it first pumps messages,
        /// waits five seconds and pumps again. This lets an instance that is just finishing exit
        /// before the count is taken a second time.
        /// </summary>
        private bool DuplicateRun()
        {
            string fileName = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location);

            // this is very unusual: we need to see if the app has a nested run: once from the installer
            // and again after the installer has ended and ran the full application back

            if (System.Diagnostics.Process.GetProcessesByName(fileName).Count() > 1 && this.nestedRun)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(5000);
                System.Windows.Forms.Application.DoEvents();
            }

            if (System.Diagnostics.Process.GetProcessesByName(fileName).Count() > 1)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Event Handlers 

        /// <summary>
        /// Runs the whole configuration synchronously on the UI thread once the window has first
        /// rendered, so the log box is visible while it works. Variables.databaseServer starts as
        /// this machine's name before any step runs.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            this.SetWait();

            AddToLog("Welcome to DalraDor application configuration", false);

            AddToLog($"Configuring application: {this.inApplicationKeyword}", true);
            if (this.inExecutableKeyword == "")
            {
                AddToLog("& 'all' its application execs", false);
            }
            else
            {
                AddToLog($"& application exec: {this.inExecutableKeyword}", false);
            }

            AddToLog($"Command line = {this.argLine}", false);

            Variables.databaseServer = Environment.MachineName;
            this.ConfigurationSteps();

            this.ShowMessage("", true);
            this.labelStatusMsg.Visibility = Visibility.Hidden;

            // wait to exit

            isClosing = true;
            // Success means no step set either shared flag. Finish and Abort both just close the
            // window; the exit code is whatever the steps left in Variables.exitCode.
            if (!Variables.configurationFailed && !Variables.configurationAborted)
            {
                this.AddToLog("Configuration ended successfully", true);
                this.buttonFinish.Visibility = Visibility.Visible;
            }
            else
            {
                this.AddToLog("Configuration ended abnormally", true);
                this.buttonAbort.Visibility = Visibility.Visible;
            }

            this.ResetWait();
        }

        /// <summary>
        /// Runs the steps in a fixed order and returns after any step that sets configurationFailed
        /// or configurationAborted. The order matters: GetInstallationProfile sets
        /// applicationUsesDatabase, which the database steps test, and the default or custom branch
        /// builds Variables.connectionString before any database is touched. GetExecutables
        /// requires Variables.installExecutableId to be non-empty before BuildStartupFiles loops
        /// over it.
        /// </summary>
        private void ConfigurationSteps()
        {
            this.SaveApplicationLocation();

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            this.GetCompanyInformation();

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            this.LookupApplications();

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            this.GetInstallationProfile();

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            this.DefaultOrCustom();

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            if (Variables.customConfiguration)
            {
                CustomConfiguration();
            }
            else
            {
                DefaultConfiguration();
            }

            // Logged after either branch. When no database is used, neither branch runs its dialog
            // or search, so this is still the machine name set in Window_ContentRendered.
            AddToLog($"Database server: {Variables.databaseServer}", true);
            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            // create and build database tables and records

            foreach (var item in Variables.installationProfile.Install)
            {
                if (item.Keyword == Constants.profileDatabaseKeyword)
                {
                    CreateBuildDatabaseTables(item);
                }

                if (Variables.configurationFailed ||
                    Variables.configurationAborted)
                {
                    return;
                }
            }

            // database specific build steps

            BuildDatabaseSpecific();
            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            // get executables to automatically run after application startup

            GetExecutables();
            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            // create startup files using stored SQL startup procedures

            BuildStartupFiles();
            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            // end it all

            return;
        }

        /// <summary>
        /// A close while isClosing is false comes from the user during the run: a declined
        /// confirmation cancels the close, and an accepted one sets exit code 9. Every close that
        /// is not cancelled ends in Shutdown.ExitApplication with the current exit code.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!this.isClosing)
            {
                if (!MMLibM.MessageBox.Show(this, Constants.abortTitle, Constants.abortMessage, true))
                {
                    e.Cancel = true;
                    return;
                }

                Variables.exitCode = 9;
            }

            Shutdown.ExitApplication(this, Variables.exitCode);
        }

        /// <summary>
        /// Restores this window's trace locale and clears GoHome on each activation. The returning
        /// message is shown only when isVisible was false, then cleared so it appears once.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            MMLibM.Variables.traceLocale = myName;
            MMLibM.Variables.GoHome = false;
            if (this.isVisible)
            {
                return;
            }

            this.isVisible = true;
            this.ShowMessage(MMLibM.Variables.homeReturningMessage, true);
            MMLibM.Variables.homeReturningMessage = "";
        }

        private void ButtonFinish_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonAbort_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Functions

        /// <summary>
        /// Writes the entry assembly's folder into "&lt;applicationKeyword&gt;.loc" so another
        /// station can find the executable later. Installs under a Program Files folder put the
        /// file in a Location folder below the common application-data folder; other installs put
        /// it in a Location folder beside the executable. Any exception marks the run failed.
        /// </summary>
        private void SaveApplicationLocation()
        {
            AddDebugToLog("SaveApplicationLocation", false);

            try
            {
                // where application runs

                string location = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                AddToLog($"Application location: {location}", false);

                // we need the file path to put a temporary file so the admin station can find the exec later: put it where
                // it is referenced later

                string admindir;
                bool isProgramFiles = false;

                admindir = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                // The prefix test is an exact, case-sensitive string comparison and needs the
                // location to be longer than the root. Example: "C:\Program Files\App" against
                // "C:\Program Files" matches on the first 16 characters and sets isProgramFiles; a
                // location equal to the root does not match.
                if (location.Length > admindir.Length)
                {
                    if (location.Substring(0, admindir.Length) == admindir)
                    {
                        isProgramFiles = true;
                    }
                }

                // The 32-bit Program Files root is tested the same way; either match is enough.
                admindir = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
                if (location.Length > admindir.Length)
                {
                    if (location.Substring(0, admindir.Length) == admindir)
                    {
                        isProgramFiles = true;
                    }
                }

                string dir;
                if (isProgramFiles)
                {
                    dir = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\DalraDor\Location";
                }
                else
                {
                    dir = location + @"\Location";
                }

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The file is overwritten on each run and holds a single line, the folder path.
                dir = dir + $@"\{this.inApplicationKeyword}.loc";
                System.IO.StreamWriter file = new StreamWriter(dir);
                file.WriteLine(location);
                file.Close();
            }
            catch (System.Exception ex)
            {
                Variables.configurationFailed = true;
                AddErrorToLog(ex.Message);
            }
        }

        /// <summary>
        /// Sets fixed company values rather than reading them: company id 1, the short name shown
        /// in the licensee label, and license type "intro" with id 1030, which BuildStartupFiles
        /// later sends in its request.
        /// </summary>
        private void GetCompanyInformation()
        {
            AddDebugToLog("GetCompanyInformation", false);

            // we set these manually because our run programs will use new names
            // run programs have "1" as company id

            MMLibM.Variables.companyId = 1;
            MMLibM.Variables.licenseeShortName = "DalraDor";

            if (MMLibM.Variables.licenseeShortName == "")
            {
                imagePageLogo.Visibility = Visibility.Visible;
            }
            else
            {
                labelLicensee.Content = MMLibM.Variables.licenseeShortName;
            }

            AddToLog($"Company: {MMLibM.Variables.licenseeShortName}", true);

            Variables.licenseTypeKeyword = "intro";
            Variables.licenseTypeId = 1030;
        }

        /// <summary>
        /// Adds the application ids needed for this install to Variables.relevantApplicationId:
        /// always the generic and support applications, then the requested one unless it is one of
        /// those two. installApplicationId becomes the id of whichever lookup matches the requested
        /// keyword. Each call refills the same appLook object, so every id is copied out right
        /// after its lookup.
        /// </summary>
        private void LookupApplications()
        {
            AddDebugToLog("LookupApplications", false);

            // we are going to ask for this application

            Variables.installApplicationKeyword = this.inApplicationKeyword;

            // always install generic, this is the core application functions and executables
            // always install mmsupport, this has executables that may be needed any time and service calls

            ApplicationLookupModel appLook = new ApplicationLookupModel();

            string msg;
            if (!webCall.ApplicationLookup(Constants.genericKeyword, ref appLook, out msg))
            {
                AddDebugToLog("ApplicationLookup", false);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            Variables.relevantApplicationId.Add(appLook.ApplicationId);
            // Example: if the requested keyword is the generic keyword, the list gets the generic
            // and support ids, the install id is the generic one, and the method returns after the
            // second lookup.
            if (Variables.installApplicationKeyword == Constants.genericKeyword)
            {
                Variables.installApplicationId = appLook.ApplicationId;
            }

            if (!webCall.ApplicationLookup(Constants.supportKeyword, ref appLook, out msg))
            {
                AddDebugToLog("ApplicationLookup", false);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            Variables.relevantApplicationId.Add(appLook.ApplicationId);
            if (Variables.installApplicationKeyword == Constants.supportKeyword)
            {
                Variables.installApplicationId = appLook.ApplicationId;
            }

            // if we're only installing generic or mmsupport, we're done: otherwise, we need to get the application wanted

            if (Variables.installApplicationKeyword == Constants.genericKeyword ||
                Variables.installApplicationKeyword == Constants.supportKeyword)
            {
                return;
            }

            // A failed lookup logs the message, marks the run failed and stops, leaving the ids
            // gathered so far in the list.
            if (!webCall.ApplicationLookup(Variables.installApplicationKeyword, ref appLook, out msg))
            {
                AddDebugToLog("ApplicationLookup", false);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            Variables.relevantApplicationId.Add(appLook.ApplicationId);
            Variables.installApplicationId = appLook.ApplicationId;
        }

        /// <summary>
        /// Asks the installation web service what to install for the application and executable
        /// keywords; a failed call or an empty Install list fails the run. The profile is kept in
        /// Variables.installationProfile, and a single database entry is enough to make the
        /// database steps run.
        /// </summary>
        private void GetInstallationProfile()
        {
            AddDebugToLog("GetInstallationProfile", false);

            // what we need to install for this application

            string msg;
            var model = new WebServiceInstallationRequestModel();
            model.ApplicationKeyword = this.inApplicationKeyword;
            model.ExecutableKeyword = this.inExecutableKeyword;
            Variables.installationProfile = new WebServiceInstallationReturnModel();
            if (!webCall.InstallationService(model, ref Variables.installationProfile, out msg))
            {
                AddDebugToLog("InstallationService", false);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            if (Variables.installationProfile.Install.Count == 0)
            {
                AddDebugToLog("InstallationService", false);
                AddErrorToLog("Installation information and profile are missing!");
                Variables.configurationFailed = true;
                return;
            }

            foreach (var item in Variables.installationProfile.Install)
            {
                if (item.Keyword == Constants.profileDatabaseKeyword)
                {
                    Variables.applicationUsesDatabase = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the default-or-custom dialog and reads its outcome from Variables afterwards; a
        /// cancelled choice is logged as an abort.
        /// </summary>
        private void DefaultOrCustom()
        {
            AddDebugToLog("DefaultOrCustom", false);

            // determine default or custom installation

            ResetWait();
            this.Topmost = false;
            var dialog = new DefaultOrCustomDialog(this);
            Display.CenterDialogCoordinates(this, dialog);
            // Shifted 80 units down from the centred position.
            dialog.Top = dialog.Top + 80;
            dialog.ShowDialog();
            this.Topmost = true;
            SetWait();

            if (Variables.configurationAborted)
            {
                this.AddErrorToLog(abortedMsg);
                return;
            }

            this.AddToLog($"Custom configuration: {Variables.customConfiguration}", true);
        }

        /// <summary>
        /// For the default setup, finds the local instance named by Constants.defaultDbInstance, or
        /// installs it. Installation repeats until the instance appears or the run fails or is
        /// aborted. Afterwards a connection string is built for the sa login on that instance.
        /// </summary>
        private void DefaultConfiguration()
        {
            AddDebugToLog("DefaultConfiguration", false);

            // only if database is used

            if (!Variables.applicationUsesDatabase)
            {
                return;
            }

            // server names

            ListDatabasesInstances();

            // is our SQL server instance installed

            for (int i = 0; i < dbServers.Count; ++i)
            {
                // An exact, case-sensitive match against the instance name; the first hit ends the
                // search.
                if (dbServers[i] == Constants.defaultDbInstance)
                {
                    Variables.mmDatabaseExists = true;
                    break;
                }
            }

            if (Variables.mmDatabaseExists)
            {
                this.AddToLog("DalraDor SQL Server database 'SQLEXPDALRADOR1' exists", true);
            }
            else
            {
                this.AddToLog("DalraDor SQL database 'SQLEXPDALRADOR1' does not exist, will install it", true);
            }

            // Each pass runs the installer once, and InstallDalraDorSqlInstance sets
            // mmDatabaseExists on success. When an attempt fails without setting either flag, the
            // user chose retry in TryAgain, so the loop runs the installer again.
            while (true)
            {
                if (Variables.mmDatabaseExists)
                {
                    break;
                }

                this.InstallDalraDorSqlInstance();

                if (Variables.mmDatabaseExists)
                {
                    break;
                }

                if (Variables.configurationFailed ||
                    Variables.configurationAborted)
                    break;
            }

            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            Variables.databaseUserId = "sa";
            // the setting MM_SA_PASSWORD, else the default
            Variables.databasePassword = Environment.GetEnvironmentVariable("MM_SA_PASSWORD") ?? "SA_PASSWORD_PLACEHOLDER";
            // The string is the data source server\instance, followed by the integrated-security,
            // user id and password parts from Constants; each value part ends in a semicolon.
            Variables.connectionString = Constants.csDataSource + Variables.databaseServer + "\\" + Constants.defaultDbInstance + ";" + Constants.csIntegratedSecurity + Constants.csUserId + Variables.databaseUserId + ";" + Constants.csPassword + Variables.databasePassword + ";";
        }

        /// <summary>
        /// For a custom setup, the server dialog supplies the choices; afterwards the connection
        /// string is built as in DefaultConfiguration, from Variables.databaseServer,
        /// databaseUserId and databasePassword. Nothing is installed on this path.
        /// </summary>
        private void CustomConfiguration()
        {
            AddDebugToLog("CustomConfiguration", false);

            // server name

            if (!Variables.applicationUsesDatabase)
            {
                return;
            }

            ResetWait();
            this.Topmost = false;
            var dialog = new DbServerSelectDialog(this);
            Display.CenterDialogCoordinates(this, dialog);
            dialog.Top = dialog.Top + 80;
            dialog.ShowDialog();
            this.Topmost = true;
            SetWait();

            if (Variables.configurationAborted)
            {
                this.AddErrorToLog(abortedMsg);
                return;
            }

            // connect string

            Variables.connectionString = Constants.csDataSource + Variables.databaseServer + "\\" + Constants.defaultDbInstance + ";" + Constants.csIntegratedSecurity + Constants.csUserId + Variables.databaseUserId + ";" + Constants.csPassword + Variables.databasePassword + ";";
        }

        /// <summary>
        /// A failed select logs a generic error and writes the detailed message only to the log
        /// file. A successful select that leaves Variables.installExecutableId empty also fails the
        /// run, since BuildStartupFiles would have nothing to write.
        /// </summary>
        private void GetExecutables()
        {
            AddDebugToLog("GetExecutables", false);

            if (!Variables.applicationUsesDatabase)
            {
                return;
            }

            DbGetExecutables executables = new DbGetExecutables();

            string msg;
            if (!executables.Select(out msg))
            {
                Variables.configurationFailed = true;
                AddErrorToLog("Error in accessing executable program information");
                MMLibL.LogToFile.LogActivity(msg);
                return;
            }

            if (Variables.installExecutableId.Count == 0)
            {
                Variables.configurationFailed = true;
                AddErrorToLog("No executable program information found");
                return;
            }
        }

        /// <summary>
        /// Lists SQL Server instances through a registry search, then sorts the list and removes
        /// repeats. It logs the count with the elapsed time and at most the first 20 names.
        /// </summary>
        private void ListDatabasesInstances()
        {
            AddDebugToLog("ListDatabasesInstances", false);

            AddToLog("Started search for SQL Server database instances", true);

            // using registry for server search, sometimes SqlDataSourceEnumerator fails

            serverFunc = new DbLookupInstanceFunctions();

            // start time

            DateTime startTime = DateTime.Now;

            // method

            AddDebugToLog("Using RegistryView method", true);
            serverFunc.SearchServerByRegistry(ref this.dbServers);

            // end time

            DateTime endTime = DateTime.Now;

            // sort

            dbServers.Sort();

            // remove duplicates

            string hold = "";
            // After sorting, equal names sit together, so walking from the end and removing an
            // item equal to the one just kept leaves one of each. Example: A, A, B keeps B, keeps
            // the second A, and removes the first A, giving A, B.
            for (int i = dbServers.Count - 1; i >= 0; --i)
            {
                if (hold == dbServers[i])
                {
                    dbServers.RemoveAt(i);
                }
                else
                {
                    hold = dbServers[i];
                }
            }

            AddToLog($"SQL Server database instances found: {dbServers.Count} with laps time {endTime - startTime}", true);

            AddToLog("Instances found: ", false);
            for (int i = 0; i < dbServers.Count; ++i)
            {
                // With 25 instances, 20 names are logged, followed by one "more..." line.
                if (i < 20)
                {
                    AddToLog($"    {dbServers[i]}", false);
                }
                else
                {
                    AddToLog("    more...", false);
                    break;
                }
            }

            AddToLog("Endedd search for SQL Server database instances", true);
        }

        /// <summary>
        /// Runs the SQL Server installer from the application folder with the configuration file
        /// beside it, hidden. It waits without a time limit while this window is minimized, then
        /// rescans the registry for the instance. If the instance is still absent, TryAgain lets
        /// the user retry or abort, and the log says which.
        /// </summary>
        private void InstallDalraDorSqlInstance()
        {
            AddDebugToLog("InstallDalraDorSqlInstance", false);

            // create process info

            var processStartInfo = new System.Diagnostics.ProcessStartInfo();
            System.Diagnostics.Process process = new System.Diagnostics.Process();

            try
            {
                // build up command

                // both lines for same window, no difference using hidden which we both on purpose
                processStartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                processStartInfo.FileName = @"SQL2022-SSEI-Expr.exe";
                processStartInfo.Arguments = @"/ConfigurationFile=ConfigurationFile.ini";
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.CreateNoWindow = true;

                // invoke process

                process.StartInfo = processStartInfo;
                process.EnableRaisingEvents = true;
                this.Topmost = false;
                this.WindowState = WindowState.Minimized;
                process.Start();

                // wait forever for program to end

                process.WaitForExit();
            }
            catch (System.Exception ex)
            {
                Variables.configurationFailed = true;
                this.AddErrorToLog(ex.Message);
            }
            // Disposed whether or not Start or WaitForExit threw, and the window is restored
            // before any early return.
            process.Dispose();

            this.WindowState = WindowState.Normal;
            this.Topmost = true;
            if (Variables.configurationFailed ||
                Variables.configurationAborted)
            {
                return;
            }

            // see if database there

            dbServers.Clear();
            serverFunc.SearchServerByRegistry(ref this.dbServers);
            dbServers.Sort();
            for (int i = 0; i < dbServers.Count; ++i)
            {
                if (dbServers[i] == Constants.defaultDbInstance)
                {
                    Variables.mmDatabaseExists = true;
                    break;
                }
            }

            if (Variables.mmDatabaseExists)
            {
                this.AddToLog("DalraDor SQL Server database 'SQLEXPDALRADOR1' is installed", true);
            }
            else
            {
                TryAgain();
                if (!Variables.configurationFailed && !Variables.configurationAborted)
                {
                    this.AddToLog("SQL Server installation was unsuccessful; we'll try again", true);
                }
                else
                {
                    this.AddToLog("SQL Server installation was unsuccessful; application installation and configuration will abort.", true);
                }
            }
        }

        /// <summary>
        /// Makes sure the database named by the profile entry's Value exists, creating it when
        /// missing. It then asks the database web service for that database's table list, checks
        /// the returned tables and upgrades them. Any failure marks the run failed and stops at
        /// that step.
        /// </summary>
        private void CreateBuildDatabaseTables(SetupInstallationModel prof)
        {
            AddDebugToLog("CreateBuildDatabaseTables", false);

            // create

            string msg;

            string databaseName = prof.Value;
            // exists keeps the state found before creation, so for a database created just now the
            // matching Variables flag is set to false.
            bool exists = false;
            string application = "";
            string executable = "generic";
            DbLookupDatabaseFunctions dbLook = new DbLookupDatabaseFunctions();

            if (!dbLook.SearchDatabase(databaseName, out exists, out msg))
            {
                Variables.configurationFailed = true;
                this.AddToLog(msg, true);
                return;
            }

            if (!exists)
            {
                if (!dbLook.CreateDatabase(databaseName, out msg))
                {
                    Variables.configurationFailed = true;
                    this.AddToLog(msg, true);
                    return;
                }
            }

            // Maps the database name to the application keyword sent to the web service; a name
            // that matches no case leaves the keyword empty and the flags unchanged.
            switch (databaseName)
            {
                case Constants.defaultDbMain:
                    Variables.mmMainExists = exists;
                    application = Constants.genericKeyword;
                    break;
                case Constants.defaultDbAutomation:
                    Variables.mmAutomation = exists;
                    application = Constants.automationKeyword;
                    break;
                case Constants.defaultDbP2PClient:
                    Variables.p2pClient = exists;
                    application = Constants.p2pIntegrationKeyword;
                    break;
                case Constants.defaultDbP2PIntegration:
                    Variables.p2pIntegration = exists;
                    application = Constants.p2pIntegrationKeyword;
                    break;
            }

            // create the tables through web services

            WebServiceDatabaseRequestModel requestModel = new WebServiceDatabaseRequestModel();
            WebServiceDatabaseReturnModel returnModel = new WebServiceDatabaseReturnModel();
            requestModel.ApplicationKeyword = application;
            requestModel.ExecutableKeyword = executable;
            requestModel.DatabaseName = databaseName;

            if (!this.webCall.DatabaseService("Database", requestModel, ref returnModel, out msg))
            {
                AddDebugToLog("DatabaseService", false);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            // check list

            if (returnModel.TableIdList.Count != returnModel.TableNameList.Count)
            {
                AddDebugToLog("DatabaseService", false);
                AddErrorToLog("Inconsistancy in database creation");
                Variables.configurationFailed = true;
                return;
            }

            // look for existing tables

            DbLookupTableFunctions lookup = new DbLookupTableFunctions();
            if (!lookup.LookupTables(returnModel.DatabaseName, returnModel.TableNameList, returnModel.TableIdList, out msg))
            {
                AddDebugToLog("LookupTables", false);
                AddToLog("Database creation failed", true);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }

            // upgrade tables

            UpgradeTableFunctions upgrade = new UpgradeTableFunctions();
            if (!upgrade.Upgrade(returnModel.DatabaseName, returnModel.TableNameList, out msg))
            {
                AddDebugToLog("Upgrade", false);
                AddToLog("Database upgrade failed", true);
                AddErrorToLog(msg);
                Variables.configurationFailed = true;
                return;
            }
        }

        /// <summary>
        /// After all databases exist, builds the user-application data and makes sure the primary
        /// database user exists, creating it when missing. A failing call logs a short fixed
        /// message and fails the run; its detail message is not logged.
        /// </summary>
        private void BuildDatabaseSpecific()
        {
            AddDebugToLog("BuildDatabaseSpecific", false);

            // only if database is used

            if (!Variables.applicationUsesDatabase)
            {
                return;
            }

            BuildTableFunctions build = new BuildTableFunctions();
            string msg;
            if (!build.UserApplication(out msg))
            {
                Variables.configurationFailed = true;
                this.AddToLog("Data build failed", true);
                return;
            }

            BuildCreateUserFunctions user = new BuildCreateUserFunctions();
            bool exists;
            if (!user.CheckUser(Constants.primaryUserId, out exists, out msg))
            {
                Variables.configurationFailed = true;
                this.AddToLog("Database user upgrade failed", true);
                return;
            }
            if (!exists)
            {
                // the setting MM_PRIMARY_PASSWORD, else the default
                if (!user.CreateUser(Constants.primaryUserId, Environment.GetEnvironmentVariable("MM_PRIMARY_PASSWORD") ?? "USER_PASSWORD_PLACEHOLDER", out msg))
                {
                    Variables.configurationFailed = true;
                    this.AddToLog("Database user upgrade failed", true);
                    return;
                }
            }
        }

        /// <summary>
        /// First asks whether to retry; anything but an abort returns at once so the caller reruns
        /// the installer. After an abort, a second dialog decides between backing out and keeping
        /// what was done, read back from Variables.configurationBackout.
        /// </summary>
        private void TryAgain()
        {
            AddDebugToLog("TryAgain", false);

            ResetWait();
            this.Topmost = false;
            var dialog = new TryAgainDialog(this);
            Display.CenterDialogCoordinates(this, dialog);
            dialog.ShowDialog();
            this.Topmost = true;
            SetWait();

            if (Variables.configurationAborted)
            {
                this.AddErrorToLog(abortedMsg);
            }
            else
            {
                this.AddToLog("Retry installation / configuration", false);
                return;
            }

            ResetWait();
            this.Topmost = false;
            var dialog2 = new BackoutOrKeep(this);
            Display.CenterDialogCoordinates(this, dialog2);
            dialog2.ShowDialog();
            this.Topmost = true;
            SetWait();

            if (Variables.configurationBackout)
            {
                this.AddToLog("Backout installation / configuration", false);
            }
            else
            {
                this.AddToLog("Keep installation / configuration", false);
            }
        }

        private void BuildStartupFiles()
        {
            AddDebugToLog("BuildStartupFiles", false);

            // only if database is used

            if (!Variables.applicationUsesDatabase)
            {
                return;
            }

            try
            {
                // find files needed per executable

                foreach (var executableId in Variables.installExecutableId)
                {
                    // application directory and startup file directory

                    string installPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\Startup";

                    // create the steam

                    if (!Directory.Exists(installPath))
                    {
                        Directory.CreateDirectory(installPath);
                    }

                    // call to find startup information

                    string msg;
                    StartupFileRequestModel request = new StartupFileRequestModel();
                    StartupFileReturnModel reply = new StartupFileReturnModel();

                    request.ApplicationId = Variables.installApplicationId;
                    request.LicenseTypeId = Variables.licenseTypeId;
                    request.AdminFile = false;
                    request.Host = "";
                    request.ExecutableId = executableId;

                    if (!webCall.StartupFileService(request, ref reply, out msg))
                    {
                        AddDebugToLog("StartupFileService", false);
                        AddErrorToLog(msg);
                        Variables.configurationFailed = true;
                        return;
                    }

                    // build contents

                    for (int i = 8; i < reply.StartupLines.Count - 1; ++i)   // first 8 lines and last line are file name and extension
                    {
                        // Example: with 12 lines, indexes 8 to 10 are converted and index 11 is
                        // left as sent.
                        reply.StartupLines[i] = MMLibD.Transform.ConvertHexToAscii(reply.StartupLines[i]);
                    }

                    // An empty reply becomes an exception, which the catch below reports as a
                    // failed run.
                    if (reply.StartupLines.Count == 0)
                    {
                        throw new ArgumentException("Start file build failed!");
                    }

                    string startupFolder = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string startupFile = Path.GetFullPath(Path.Combine(installPath, reply.StartupLines[0]));
                    if (!startupFile.StartsWith(startupFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("Start file build failed!");
                    }

                    System.IO.StreamWriter file = new StreamWriter(startupFile);
                    for (int i = 1; i < reply.StartupLines.Count; ++i)   // first line is file name
                    {
                        file.WriteLine(reply.StartupLines[i]);
                    }

                    file.Close();
                }
            }
            catch (System.Exception ex)
            {
                Variables.configurationFailed = true;
                AddErrorToLog(ex.Message);
            }
        }

        #endregion

        #region Utilities

        internal void AddDebugToLog(string line, bool skipLine = false)
        {
            //  turned off
        }

        /// <summary>
        /// Frames the error between separator lines and adds a follow-up chosen by the flags as
        /// they stand on entry, so a first error with no flag set reads as a general error.
        /// Afterwards configurationFailed is set if neither flag was, and a chosen backout sets
        /// exit code 9.
        /// </summary>
        internal void AddErrorToLog(string error)
        {
            System.Console.WriteLine(error);

            // notification of error

            AddToLog(Constants.exceptionLine, true);
            AddToLog(error, true);

            if (Variables.configurationFailed)
            {
                AddToLog("Application installation failed! Contact your administrator.", false);
            }
            else if (Variables.configurationAborted)
            {
                AddToLog("Application installation aborted! Contact your administrator.", false);
            }
            else
            {
                AddToLog("Application installation error! Contact your administrator.", false);
            }

            AddToLog("*** Fatal Error ***", true);
            AddToLog(Constants.exceptionLine, true);

            // set flags

            if (!Variables.configurationFailed && !Variables.configurationAborted)
            {
                Variables.configurationFailed = true;
            }
            if (Variables.configurationBackout)
            {
                Variables.exitCode = 9;
            }
        }

        /// <summary>
        /// Appends a line to the log file and the on-screen log, skipping it when it repeats the
        /// previous line. With skipLine true, a blank line goes first unless the previous line was
        /// already blank or nothing has been logged yet. Each call pumps the message loop and
        /// pauses 300 ms so the text box repaints while the configuration runs on the UI thread.
        /// </summary>
        internal void AddToLog(string line, bool skipLine = false)
        {
            // blank duplicate lines

            if (prevLine == line)
            {
                return;
            }

            // blank on text changes

            if (skipLine && prevLine != " " && prevLine != "")
            {
                MMLibL.LogToFile.LogActivity(" ");
                stringBuilder.AppendLine(" ");
            }

            // add it all up

            stringBuilder.AppendLine(line);
            prevLine = line;

            MMLibL.LogToFile.LogActivity(line);

            textStatus.Text = stringBuilder.ToString();
            textStatus.ScrollToEnd();
            scrollViewerContent.ScrollToEnd();

            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Shows the blue wait banner and the wait cursor; ResetWait hides the banner and restores
        /// the cursor. The dialog steps call ResetWait before and SetWait after each modal dialog.
        /// </summary>
        private void SetWait()
        {
            this.ShowMessage("Please wait while we configure your application...", false);
            Mouse.OverrideCursor = Cursors.Wait;
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(300);
        }

        private void ResetWait()
        {
            this.ShowMessage("", true);
            Mouse.OverrideCursor = null;
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// The error flag only picks the background, red for errors and blue otherwise. A message
        /// that is empty after trimming hides the label instead of showing a blank bar.
        /// </summary>
        private void ShowMessage(string message, bool error = true)
        {
            // reset

            this.labelStatusMsg.Content = "";

            // colors

            if (!error)
            {
                this.labelStatusMsg.Background = Brushes.CadetBlue;
            }
            else
            {
                this.labelStatusMsg.Background = Brushes.Firebrick;
            }

            // message

            message = message.Trim();
            if (message == "")
            {
                this.labelStatusMsg.Visibility = Visibility.Hidden;
            }
            else
            {
                this.labelStatusMsg.Visibility = Visibility.Visible;
            }

            this.labelStatusMsg.Content = message;
        }

        #endregion
    }
}

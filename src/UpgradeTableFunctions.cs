/*
 * Upgrades reference and setup tables in a named database by fetching each table's data as JSON
 * from a web service and passing it to that table's own upgrader through its Driver method. Tables
 * are handled in list order. Names on a fixed exclusion list, and names not starting with "Ref" or
 * "Setup", are skipped. The first failure, whether from the service call or a Driver, stops the
 * loop and returns false with that step's message. One WebCall instance serves every iteration.
 */
using Newtonsoft.Json;
using System;
using System.Windows;

namespace ObbeVel
{
    public class UpgradeTableFunctions
    {
        /// <summary>
        /// Returns true when every eligible table upgrades, including an empty list or one where
        /// every name is skipped. On success, message holds whatever the last Driver set, or "" if
        /// none ran.
        /// </summary>
        internal bool Upgrade(string databaseName, System.Collections.Generic.List<string> tableNameList, out string message)
        {
            message = "";

            WebCall web = new WebCall();

            for (int i = 0; i < tableNameList.Count; i++)
            {
                // Reset to false for each table, so a name that reaches no upgrader counts as a
                // failure.
                bool result = false;

                string json = "";

                // These ten Ref tables are skipped even though they pass the prefix test. The
                // prefix check is ordinal and case-sensitive, so a name like "refTopic" is also
                // skipped.
                if (tableNameList[i] == "RefCountry" ||
                    tableNameList[i] == "RefDatabaseType" ||
                    tableNameList[i] == "RefDataType" ||
                    tableNameList[i] == "RefFileSubType" ||
                    tableNameList[i] == "RefFileType" ||
                    tableNameList[i] == "RefMobileCarrier" ||
                    tableNameList[i] == "RefMonth" ||
                    tableNameList[i] == "RefSound" ||
                    tableNameList[i] == "RefStandardColors" ||
                    tableNameList[i] == "RefState")
                    continue;
                else if (!tableNameList[i].StartsWith("Ref", StringComparison.Ordinal) &&
                   !tableNameList[i].StartsWith("Setup", StringComparison.Ordinal)) continue;

                // The service fills json by reference. If it fails, the method returns at once
                // with the service's message, and later tables in the list are never attempted.
                if (!web.UpgradeService(tableNameList[i], ref json, out message))
                {
                    return false;
                }

                // Matching uses exact, case-sensitive names, and each case builds a fresh upgrader
                // for this one table.
                switch (tableNameList[i])
                {
                    case "SetupAutomationEdit":
                        UpgradeSetupAutomationEdit upgradeSetupAutomationEdit = new UpgradeSetupAutomationEdit();
                        result = upgradeSetupAutomationEdit.Driver(databaseName, json, out message);
                        break;
                    case "SetupAutomationFrequency":
                        UpgradeSetupAutomationFrequency upgradeSetupAutomationFrequency = new UpgradeSetupAutomationFrequency();
                        result = upgradeSetupAutomationFrequency.Driver(databaseName, json, out message);
                        break;
                    case "RefApplication":
                        UpgradeRefApplication upgradeRefApplication = new UpgradeRefApplication();
                        result = upgradeRefApplication.Driver(databaseName, json, out message);
                        break;
                    case "RefApplicationExecutable":
                        UpgradeRefApplicationExecutable upgradeRefApplicationExecutable = new UpgradeRefApplicationExecutable();
                        result = upgradeRefApplicationExecutable.Driver(databaseName, json, out message);
                        break;
                    case "RefIndustry":
                        UpgradeRefIndustry upgradeRefIndustry = new UpgradeRefIndustry();
                        result = upgradeRefIndustry.Driver(databaseName, json, out message);
                        break;
                    case "RefIndustryArea":
                        UpgradeRefIndustryArea upgradeRefIndustryArea = new UpgradeRefIndustryArea();
                        result = upgradeRefIndustryArea.Driver(databaseName, json, out message);
                        break;
                    case "RefPreferenceDataType":
                        UpgradeRefPreferenceDataType upgradeRefPreferenceDataType = new UpgradeRefPreferenceDataType();
                        result = upgradeRefPreferenceDataType.Driver(databaseName, json, out message);
                        break;
                    case "RefPreferences":
                        UpgradeRefPreferences upgradeRefPreferences = new UpgradeRefPreferences();
                        result = upgradeRefPreferences.Driver(databaseName, json, out message);
                        break;
                    case "RefPreferenceSubject":
                        UpgradeRefPreferenceSubject upgradeRefPreferenceSubject = new UpgradeRefPreferenceSubject();
                        result = upgradeRefPreferenceSubject.Driver(databaseName, json, out message);
                        break;
                    case "RefTopic":
                        UpgradeRefTopic upgradeRefTopic = new UpgradeRefTopic();
                        result = upgradeRefTopic.Driver(databaseName, json, out message);
                        break;
                    case "RefWeekday":
                        UpgradeRefWeekday upgradeRefWeekday = new UpgradeRefWeekday();
                        result = upgradeRefWeekday.Driver(databaseName, json, out message);
                        break;
                    // A name that passes the prefix filter but has no case, such as "SetupOther",
                    // is still fetched from the service first. It then gets this message and
                    // leaves result false, which ends the method.
                    default:
                        message = "'" + tableNameList[i] + "' upgrade is not available";
                        break;
                }

                if (!result)
                {
                    return false;
                }
            }

            // Reached only when no table returned false.
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MMLibD;

namespace ObbeVel
{
    /// <summary>
    /// Makes the tables of a database that are missing, from the scripts of the web service.
    /// </summary>
    public class DbLookupTableFunctions
    {
        /// <summary>
        /// Each table is looked up by name; a missing one is created from the script the service
        /// sends for its id. Returns false with the message at the first failure.
        /// </summary>
        internal bool LookupTables(string databaseName, List<string> tableNameList, List<int> tableIdList, out string message)
        {
            message = "";
            WebCall web = new WebCall();
            string quotedName = databaseName.Replace("]", "]]");

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                try
                {
                    myConnection.Open();

                    SqlCommand myCommand = myConnection.CreateCommand();

                    for (int i = 0; i < tableNameList.Count; i++)
                    {
                        myCommand.CommandText =
                            "SELECT COUNT(1) " +
                            "FROM [" + quotedName + "].[INFORMATION_SCHEMA].[TABLES] " +
                            "WHERE [TABLE_NAME] = @TableName; ";
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue("@TableName", tableNameList[i]);
                        if ((int)myCommand.ExecuteScalar() > 0)
                        {
                            continue;
                        }

                        WebServiceDatabaseRequestModel requestModel = new WebServiceDatabaseRequestModel();
                        WebServiceDatabaseReturnModel returnModel = new WebServiceDatabaseReturnModel();
                        requestModel.DatabaseName = databaseName;
                        requestModel.TableId = tableIdList[i];
                        if (!web.DatabaseService("Table", requestModel, ref returnModel, out message))
                        {
                            return false;
                        }

                        myCommand.CommandText = returnModel.TableScript;
                        myCommand.Parameters.Clear();
                        myCommand.ExecuteNonQuery();
                    }

                    myConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return false;
                }
            }
        }
    }
}

/*
 * Synchronizes the RefApplication table of a named database with rows delivered in a web service
 * reply. Driver parses the JSON reply, logs any session message, stops on an exception or a failed
 * call, and otherwise passes the row list to Upgrade. Upgrade keeps only rows whose ApplicationId
 * appears in Variables.relevantApplicationId. For each kept row it inserts the row when absent, or
 * updates it when a compared column differs. All of this runs in one transaction that is rolled
 * back as a whole on the first error.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    class UpgradeRefApplication
    {
        private const string
            myName = "UpgradeRefApplication",
            myTable = "RefApplication";

        /// <summary>
        /// Returns false with a message for unparsable JSON, a null result, a reply flagged
        /// ExceptionInd, or a reply with CallSuccessInd false. Otherwise it returns the result of
        /// Upgrade.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefApplicationReturnModel returnObject =
                new UpgradeRefApplicationReturnModel();
            // A deserialization failure is caught here and returned as its exception text instead
            // of being thrown.
            try
            {
                returnObject =
                    JsonConvert.DeserializeObject<UpgradeRefApplicationReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // A reply that parses to no object, such as the JSON literal null, ends here with a
            // fixed message.
            if (returnObject == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            // Any non-empty session message is written to the activity log before the flags are
            // checked, so notes on successful calls are logged as well.
            if (returnObject.CommonSession.Message != "")
            {
                LogToFile.LogActivity(returnObject.CommonSession.Message);
            }

            // ExceptionInd is tested before CallSuccessInd. Both hand the session message back as
            // the failure text.
            if (returnObject.CommonSession.ExceptionInd)
            {
                message = returnObject.CommonSession.Message;
                return false;
            }

            if (returnObject.CommonSession.CallSuccessInd == false)
            {
                message = returnObject.CommonSession.Message;
                return false;
            }

            return Upgrade(databaseName, returnObject.RowsList, out message);
        }

        private bool Upgrade(string databaseName, 
            List<RefApplicationModel> model, out string message)
        {
            message = "";
            // The database name is placed inside the bracketed three-part table names, so the
            // target database can differ from the default one in the connection string.
            string strSqlAdd =
                "INSERT INTO [" + databaseName + "].[dbo].[RefApplication] " +
                    "([ApplicationId], [ApplicationName], [ApplicationKeyword], [Description], [Hash], [Salt], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate]) " +
                    "VALUES (@ApplicationId, @ApplicationName, @ApplicationKeyword, @Description, @Hash, @Salt, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";
            // The update touches the row only when at least one compared column differs, so
            // ExecuteNonQuery returns 1 for a real change and 0 for an identical row. Under SQL
            // comparison rules a != test involving NULL is not true, so a change to or from NULL
            // alone does not match. CreateId and CreateDate keep their stored values.
            string strSqlUpd =
                "UPDATE [" + databaseName + "].[dbo].[RefApplication] " +
                "SET [ApplicationName] = @ApplicationName, " +
                    "[ApplicationKeyword] = @ApplicationKeyword, " +
                    "[Description] = @Description, " +
                    "[Hash] = @Hash, " +
                    "[Salt] = @Salt, " +
                    "[DisabledInd] = @DisabledInd, " +
                    "[UpdateId] = @UpdateId, " +
                    "[UpdateDate] = @UpdateDate " +
                "WHERE [ApplicationId] = @ApplicationId " +
                    "AND ( [ApplicationName] != @ApplicationName    OR [ApplicationKeyword] != @ApplicationKeyword    OR [Description] != @Description    OR [Hash] != @Hash    OR [Salt] != @Salt    OR [DisabledInd] != @DisabledInd ); ";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                int intUpdCt = 0;

                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                // The transaction is named "Upgrade" plus the database name and covers every
                // insert and update. A failure part way through therefore leaves the table as it
                // was before the call.
                SqlTransaction transaction =
                    myConnection.BeginTransaction("Upgrade" + databaseName);

                try
                {
                    myCommand.Connection = myConnection;
                    myCommand.Transaction = transaction;

                    for (int i1 = 0; i1 < model.Count; i1++)
                    {
                        // Example: with relevantApplicationId holding 3 and 7, a row with
                        // ApplicationId 7 is written and a row with 5 is skipped. The break after
                        // a match stops a repeated id in the list from writing the same row twice.
                        for (int i2 = 0; i2 < Variables.relevantApplicationId.Count; i2++)
                        {
                            if (model[i1].ApplicationId ==
                                Variables.relevantApplicationId[i2])
                            {
                                // Parameters are bound once per row and serve both the existence
                                // count and the insert or update that follows. Null strings are
                                // sent as DBNull.Value so that the column receives SQL NULL.
                                myCommand.Parameters.Clear();
                                myCommand.Parameters.AddWithValue(
                                    "@ApplicationId", model[i1].ApplicationId);
                                myCommand.Parameters.AddWithValue(
                                    "@ApplicationName", (object)model[i1].ApplicationName ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@ApplicationKeyword", (object)model[i1].ApplicationKeyword ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@Description", (object)model[i1].Description ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@Hash", (object)model[i1].Hash ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@Salt", (object)model[i1].Salt ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@DisabledInd", model[i1].DisabledInd);
                                myCommand.Parameters.AddWithValue(
                                    "@CreateId", model[i1].CreateId);
                                myCommand.Parameters.AddWithValue(
                                    "@CreateDate", model[i1].CreateDate);
                                myCommand.Parameters.AddWithValue(
                                    "@UpdateId", model[i1].UpdateId);
                                myCommand.Parameters.AddWithValue(
                                    "@UpdateDate", model[i1].UpdateDate);
                                
                                int intCtRow = 0;
                                myCommand.CommandText =
                                    "SELECT COUNT(1) " +
                                    "FROM [" + databaseName + "].[dbo].[RefApplication] " +
                                    "WHERE [ApplicationId] = @ApplicationId; ";
                                // This reader must be closed before ExecuteNonQuery runs on the
                                // same connection, which allows only one open reader unless
                                // multiple active result sets are enabled.
                                SqlDataReader myReader1 = myCommand.ExecuteReader();
                                while (myReader1.Read())
                                {
                                    intCtRow = myReader1.GetInt32(0);
                                }
                                myReader1.Close();

                                // A count of 0 selects the insert, which keeps the reply's own
                                // create and update stamps; any other count selects the
                                // conditional update.
                                if (intCtRow == 0)
                                {
                                    myCommand.CommandText = strSqlAdd;
                                }
                                else
                                {
                                    myCommand.CommandText = strSqlUpd;
                                }

                                intUpdCt += myCommand.ExecuteNonQuery();
                                break;
                            }
                        }
                    }

                    myCommand.CommandText =
                        "SELECT COUNT(1) " +
                        "FROM [" + databaseName + "].[dbo].[RefApplication]; ";
                    SqlDataReader myReader2 = myCommand.ExecuteReader();
                    while (myReader2.Read())
                    {
                        int intRowCt = myReader2.GetInt32(0);
                    }
                    myReader2.Close();

                    transaction.Commit();
                    myConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // The first error is kept, and a rollback failure is appended after ",
                    // Rollback error: ".
                    message = ex.Message;
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        message += ", Rollback error: " + ex2.Message;
                    }
                    return false;
                }
            }
        }
    }
}

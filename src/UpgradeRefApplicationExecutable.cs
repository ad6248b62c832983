/*
 * Synchronizes the RefApplicationExecutable table of a named database with program rows delivered
 * in a web service reply. Driver parses the JSON reply, logs any session message, rejects
 * exception or failed-call replies, and passes the row list to Upgrade. Upgrade handles only rows
 * whose ApplicationId appears in Variables.relevantApplicationId. It finds each row by its
 * ApplicationId and ExecutableId pair, inserting it when absent or updating it when a compared
 * column differs. Every write shares one transaction that is rolled back entirely on the first
 * error.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    class UpgradeRefApplicationExecutable
    {
        private const string
            myName = "UpgradeRefApplicationExecutable",
            myTable = "RefApplicationExecutable";

        /// <summary>
        /// Returns false with a message when the JSON does not parse, parses to null, carries
        /// ExceptionInd, or reports CallSuccessInd false. Otherwise it returns what Upgrade
        /// returns.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefApplicationExecutableReturnModel returnObject =
                new UpgradeRefApplicationExecutableReturnModel();
            // Parse errors are turned into a false return carrying the exception text rather than
            // propagating.
            try
            {
                returnObject =
                    JsonConvert.DeserializeObject<UpgradeRefApplicationExecutableReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // The JSON literal null deserializes to no object, which is reported with a fixed
            // message.
            if (returnObject == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            // A non-empty session message is logged whether or not the call succeeded, and before
            // either flag is examined.
            if (returnObject.CommonSession.Message != "")
            {
                LogToFile.LogActivity(returnObject.CommonSession.Message);
            }

            // The exception flag is checked first. Either flag hands the session message back
            // unchanged as the failure text.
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
            List<RefApplicationExecutableModel> model, out string message)
        {
            message = "";
            // Both statements splice the database name into bracketed three-part names, so rows
            // can be written to a database other than the connection's default one.
            string strSqlAdd =
                "INSERT INTO [" + databaseName + "].[dbo].[RefApplicationExecutable] " +
                    "([ApplicationId], [ExecutableId], [ExecutableName], [ShortName], [ExecutableKeyword], [Description], [FileOrURL], [WebsiteInd], [BatchFriendlyInd], [AssistAvailInd], [Hash], [Salt], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate]) " +
                    "VALUES (@ApplicationId, @ExecutableId, @ExecutableName, @ShortName, @ExecutableKeyword, @Description, @FileOrURL, @WebsiteInd, @BatchFriendlyInd, @AssistAvailInd, @Hash, @Salt, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";
            // The row is identified by ApplicationId and ExecutableId together, and it changes
            // only when one of the eleven compared columns differs; an identical row yields 0
            // affected rows. A != test with NULL on either side is not true in SQL, so a move to
            // or from NULL alone does not trigger the update. CreateId and CreateDate keep their
            // stored values.
            string strSqlUpd =
                "UPDATE [" + databaseName + "].[dbo].[RefApplicationExecutable] " +
                "SET [ExecutableName] = @ExecutableName, " +
                    "[ShortName] = @ShortName, " +
                    "[ExecutableKeyword] = @ExecutableKeyword, " +
                    "[Description] = @Description, " +
                    "[FileOrURL] = @FileOrURL, " +
                    "[WebsiteInd] = @WebsiteInd, " +
                    "[BatchFriendlyInd] = @BatchFriendlyInd, " +
                    "[AssistAvailInd] = @AssistAvailInd, " +
                    "[Hash] = @Hash, " +
                    "[Salt] = @Salt, " +
                    "[DisabledInd] = @DisabledInd, " +
                    "[UpdateId] = @UpdateId, " +
                    "[UpdateDate] = @UpdateDate " +
                "WHERE [ApplicationId] = @ApplicationId " +
                    "AND [ExecutableId] = @ExecutableId " +
                    "AND ( [ExecutableName] != @ExecutableName    OR [ShortName] != @ShortName    OR [ExecutableKeyword] != @ExecutableKeyword    OR [Description] != @Description    OR [FileOrURL] != @FileOrURL    OR [WebsiteInd] != @WebsiteInd    OR [BatchFriendlyInd] != @BatchFriendlyInd    OR [AssistAvailInd] != @AssistAvailInd    OR [Hash] != @Hash    OR [Salt] != @Salt    OR [DisabledInd] != @DisabledInd ); ";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                int intUpdCt = 0;

                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                // One transaction named after the target database covers every write in the loop,
                // so a failure on any row undoes the rows already written.
                SqlTransaction transaction =
                    myConnection.BeginTransaction("Upgrade" + databaseName);

                try
                {
                    myCommand.Connection = myConnection;
                    // Every command on a connection with a pending local transaction has to carry
                    // that transaction, so it is attached before the loop.
                    myCommand.Transaction = transaction;

                    for (int i1 = 0; i1 < model.Count; i1++)
                    {
                        // Example: if relevantApplicationId is {2, 9}, rows for application 9 are
                        // written and rows for application 4 are passed over. The break means a
                        // repeated id in the list still writes each row once.
                        for (int i2 = 0; i2 < Variables.relevantApplicationId.Count; i2++)
                        {
                            if (model[i1].ApplicationId ==
                                Variables.relevantApplicationId[i2])
                            {
                                // Each row's parameters are bound once and reused by both the
                                // existence count and the insert or update. Strings that are null
                                // are sent as DBNull.Value so that the column stores SQL NULL.
                                myCommand.Parameters.Clear();
                                myCommand.Parameters.AddWithValue(
                                    "@ApplicationId", model[i1].ApplicationId);
                                myCommand.Parameters.AddWithValue(
                                    "@ExecutableId", model[i1].ExecutableId);
                                myCommand.Parameters.AddWithValue(
                                    "@ExecutableName", (object)model[i1].ExecutableName ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@ShortName", (object)model[i1].ShortName ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@ExecutableKeyword", (object)model[i1].ExecutableKeyword ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@Description", (object)model[i1].Description ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@FileOrURL", (object)model[i1].FileOrURL ?? DBNull.Value);
                                myCommand.Parameters.AddWithValue(
                                    "@WebsiteInd", model[i1].WebsiteInd);
                                myCommand.Parameters.AddWithValue(
                                    "@BatchFriendlyInd", model[i1].BatchFriendlyInd);
                                myCommand.Parameters.AddWithValue(
                                    "@AssistAvailInd", model[i1].AssistAvailInd);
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
                                // The existence check uses the same two-column key as the update's
                                // WHERE clause.
                                myCommand.CommandText =
                                    "SELECT COUNT(1) " +
                                    "FROM [" + databaseName + "].[dbo].[RefApplicationExecutable] " +
                                    "WHERE [ApplicationId] = @ApplicationId " +
                                        "AND [ExecutableId] = @ExecutableId; ";
                                // The reader has to be closed before the write that follows,
                                // because one connection holds only one open reader unless
                                // multiple active result sets are enabled.
                                SqlDataReader myReader1 = myCommand.ExecuteReader();
                                while (myReader1.Read())
                                {
                                    intCtRow = myReader1.GetInt32(0);
                                }
                                myReader1.Close();

                                // Zero matches select the insert, which keeps the reply's create
                                // and update stamps; a match selects the conditional update.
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

                    if (model.Count > 0)
                    {
                        myCommand.CommandText =
                            "SELECT COUNT(1) " +
                            "FROM [" + databaseName + "].[dbo].[RefApplicationExecutable]; ";
                        myCommand.Parameters.Clear();
                        SqlDataReader myReader2 = myCommand.ExecuteReader();
                        while (myReader2.Read())
                        {
                            int intRowCt = myReader2.GetInt32(0);
                        }
                        myReader2.Close();
                    }

                    transaction.Commit();
                    myConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // The first error text is kept, and a rollback failure is appended after ",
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

/*
 * Synchronizes the SetupAutomationFrequency table of a named database with rows delivered in a web
 * service reply. Driver parses the JSON reply, logs any session message, stops on an exception or
 * a failed call, and passes the rows to Upgrade. Upgrade handles every row, inserting it when its
 * FrequencyId is absent or updating it when a compared column differs. All writes run in one
 * transaction that rolls back together on any error.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    class UpgradeSetupAutomationFrequency
    {
        private string showMessage = "";

        private const string
            myName = "UpgradeSetupAutomationFrequency",
            myTable = "SetupAutomationFrequency";

        /// <summary>
        /// Returns false with a message for JSON that cannot be parsed, parses to null, carries
        /// ExceptionInd, or reports CallSuccessInd false. Otherwise it returns Upgrade's result.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeSetupAutomationFrequencyReturnModel returnObject =
                new UpgradeSetupAutomationFrequencyReturnModel();
            try
            {
                returnObject =
                    JsonConvert.DeserializeObject<UpgradeSetupAutomationFrequencyReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // A reply of the JSON literal null gives no object and ends with a fixed message.
            if (returnObject == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            // Non-empty session messages are logged before the flags are read, so they are
            // recorded on success as well as on failure.
            if (returnObject.CommonSession.Message != "")
            {
                LogToFile.LogActivity(returnObject.CommonSession.Message);
            }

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
            List<SetupAutomationFrequencyModel> model, out string message)
        {
            message = "";
            // The database name goes inside bracketed three-part names, so rows can target a
            // database other than the connection's default.
            string strSqlAdd =
                "INSERT INTO [" + databaseName + "].[dbo].[SetupAutomationFrequency] " +
                "( [FrequencyId], [FrequencyName], [FrequencyKeyword], [Description], [SortSeq], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate] ) " +
                "VALUES ( @FrequencyId, @FrequencyName, @FrequencyKeyword, @Description, @SortSeq, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate ); ";
            // When it fires, the update also replaces CreateId and CreateDate with the reply's
            // values. It fires only if FrequencyName, FrequencyKeyword, Description, SortSeq or
            // DisabledInd differs. Since a != test involving NULL is not true in SQL, a change to
            // or from NULL alone does not match, and ExecuteNonQuery returns 0.
            string strSqlUpd =
                "UPDATE [" + databaseName + "].[dbo].[SetupAutomationFrequency] " +
                "SET [FrequencyName] = @FrequencyName, " +
                    "[FrequencyKeyword] = @FrequencyKeyword, " +
                    "[Description] = @Description, " +
                    "[SortSeq] = @SortSeq, " +
                    "[DisabledInd] = @DisabledInd, " +
                    "[CreateId] = @CreateId, " +
                    "[CreateDate] = @CreateDate, " +
                    "[UpdateId] = @UpdateId, " +
                    "[UpdateDate] = @UpdateDate " +
                "WHERE [FrequencyId] = @FrequencyId " +
                    "AND ( [FrequencyName] != @FrequencyName    OR [FrequencyKeyword] != @FrequencyKeyword    OR [Description] != @Description    OR [SortSeq] != @SortSeq    OR [DisabledInd] != @DisabledInd ); ";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                int intUpdCt = 0;

                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                // The named transaction covers the entire loop, so an error on any row undoes the
                // inserts and updates already made in this call.
                SqlTransaction transaction =
                    myConnection.BeginTransaction("Upgrade" + databaseName);

                try
                {
                    myCommand.Connection = myConnection;
                    myCommand.Transaction = transaction;

                    for (int i1 = 0; i1 < model.Count; i1++)
                    {
                        // Parameters are rebound for each row and shared by the existence count
                        // and the write. Null strings are sent as DBNull.Value so that the column
                        // stores SQL NULL.
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue(
                            "@FrequencyId", model[i1].FrequencyId);
                        myCommand.Parameters.AddWithValue(
                            "@FrequencyName", (object)model[i1].FrequencyName ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue(
                            "@FrequencyKeyword", (object)model[i1].FrequencyKeyword ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue(
                            "@Description", (object)model[i1].Description ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue(
                            "@SortSeq", model[i1].SortSeq);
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
                            "FROM [" + databaseName + "].[dbo].[SetupAutomationFrequency] " +
                            "WHERE [FrequencyId] = @FrequencyId; ";
                        // The count reader is closed before the write, because the connection
                        // allows only one open reader unless multiple active result sets are
                        // enabled.
                        SqlDataReader myReader1 = myCommand.ExecuteReader();
                        while (myReader1.Read())
                        {
                            intCtRow = myReader1.GetInt32(0);
                        }
                        myReader1.Close();

                        // Example: FrequencyId 3 with no stored row gives count 0 and is inserted
                        // with the reply's stamps. If it is stored already with a different
                        // SortSeq, the conditional update changes it and counts 1.
                        if (intCtRow == 0)
                        {
                            myCommand.CommandText = strSqlAdd;
                        }
                        else
                        {
                            myCommand.CommandText = strSqlUpd;
                        }

                        intUpdCt += myCommand.ExecuteNonQuery();
                    }

                    myCommand.CommandText =
                        "SELECT COUNT(1) " +
                        "FROM [" + databaseName + "].[dbo].[SetupAutomationFrequency]; ";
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

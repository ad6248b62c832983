/*
 * Synchronizes the RefIndustry table of a named database with rows delivered in a web service
 * reply. Driver parses the JSON reply, logs any session message, stops on an exception or a failed
 * call, and passes the rows to Upgrade. Upgrade applies every row in the list, inserting
 * industries that are absent by IndustryId and updating those whose compared columns differ. All
 * writes share one transaction that is rolled back together on any error.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    class UpgradeRefIndustry
    {
        private string showMessage = "";

        private const string
            myName = "UpgradeRefIndustry",
            myTable = "RefIndustry";

        /// <summary>
        /// Returns false with a message for JSON that fails to parse, parses to null, is flagged
        /// ExceptionInd, or has CallSuccessInd false. Otherwise it returns the result of Upgrade.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefIndustryReturnModel returnObject =
                new UpgradeRefIndustryReturnModel();
            try
            {
                returnObject =
                    JsonConvert.DeserializeObject<UpgradeRefIndustryReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // A reply consisting of the JSON literal null yields no object and stops here with a
            // fixed message.
            if (returnObject == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            // Non-empty session messages reach the activity log even on a successful call, since
            // logging precedes the flag checks.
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
            List<RefIndustryModel> model, out string message)
        {
            message = "";
            // The database name sits inside bracketed three-part names, so the written database
            // need not be the connection's default one.
            string strSqlAdd =
                "INSERT INTO [" + databaseName + "].[dbo].[RefIndustry] " +
                    "([IndustryId], [IndustryName], [IndustryKeyword], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate]) " +
                    "VALUES (@IndustryId, @IndustryName, @IndustryKeyword, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";
            // Only IndustryName, IndustryKeyword and DisabledInd are compared, so an incoming row
            // that differs only in its update stamps changes nothing and counts 0. Because != with
            // NULL is not true in SQL, a change to or from NULL in these columns is not matched.
            // CreateId and CreateDate are left as stored.
            string strSqlUpd =
                "UPDATE [" + databaseName + "].[dbo].[RefIndustry] " +
                "SET [IndustryName] = @IndustryName, " +
                    "[IndustryKeyword] = @IndustryKeyword, " +
                    "[DisabledInd] = @DisabledInd, " +
                    "[UpdateId] = @UpdateId, " +
                    "[UpdateDate] = @UpdateDate " +
                "WHERE [IndustryId] = @IndustryId " +
                    "AND ( [IndustryName] != @IndustryName    OR [IndustryKeyword] != @IndustryKeyword    OR [DisabledInd] != @DisabledInd ); ";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                int intUpdCt = 0;

                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                // The named transaction wraps the whole loop, so an error on any row undoes every
                // earlier insert and update.
                SqlTransaction transaction =
                    myConnection.BeginTransaction("Upgrade" + databaseName);

                try
                {
                    myCommand.Connection = myConnection;
                    myCommand.Transaction = transaction;

                    // Unlike the application tables, this loop applies every row in the list
                    // without checking the relevant-application list.
                    for (int i1 = 0; i1 < model.Count; i1++)
                    {
                        // Parameters are cleared and rebound for each row, and that one set serves
                        // both the existence count and the write. Null strings become DBNull.Value
                        // so that the column stores SQL NULL.
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue(
                            "@IndustryId", model[i1].IndustryId);
                        myCommand.Parameters.AddWithValue(
                            "@IndustryName", (object)model[i1].IndustryName ?? DBNull.Value);
                        myCommand.Parameters.AddWithValue(
                            "@IndustryKeyword", (object)model[i1].IndustryKeyword ?? DBNull.Value);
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
                            "FROM [" + databaseName + "].[dbo].[RefIndustry] " +
                            "WHERE [IndustryId] = @IndustryId; ";
                        // The count reader is closed before the write because the connection
                        // allows only one open reader unless multiple active result sets are
                        // enabled.
                        SqlDataReader myReader1 = myCommand.ExecuteReader();
                        while (myReader1.Read())
                        {
                            intCtRow = myReader1.GetInt32(0);
                        }
                        myReader1.Close();

                        // Example: if IndustryId 12 is not in the table the count is 0 and the row
                        // is inserted with the reply's stamps; on a later run the count is 1 and
                        // the conditional update is used.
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
                        "FROM [" + databaseName + "].[dbo].[RefIndustry]; ";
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
                    // The original error is kept, and a rollback failure is appended after ",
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

/*
 * Parses a web service's JSON reply into a return model and merges its rows into the
 * RefIndustryArea table of the named database. Driver refuses a reply that fails to parse, parses
 * to null, or whose CommonSession reports an exception or an unsuccessful call. Otherwise it hands
 * RowsList to Upgrade. Upgrade uses one connection and one transaction. For each row it counts
 * stored rows with the same IndustryId and IndustryAreaId, then inserts when there are none and
 * updates otherwise. An error inside the loop rolls the whole batch back, so rows are committed
 * together or not at all.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefIndustryArea
    {
        private const string myName = "UpgradeRefIndustryArea";
        private const string myTable = "RefIndustryArea";
        private string showMessage = "";

        /// <summary>
        /// Returns true only when the reply parses to a non-null model, the service reported
        /// success and Upgrade committed. On every false return, message carries the parser error,
        /// the fixed no-data text, the service's own message or Upgrade's error.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefIndustryAreaReturnModel model = new UpgradeRefIndustryAreaReturnModel();

            //convert string to model
            try
            {
                // A reply of "null" or empty text deserializes to null rather than throwing, and
                // is refused below.
                model = JsonConvert.DeserializeObject<UpgradeRefIndustryAreaReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            if (model == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            //save any diagnostics information as a log
            if (model.CommonSession.Message != "")
            {
                // Logging comes before the success check, so the service message is recorded both
                // for good replies and for the refused ones below.
                LogToFile.LogActivity(model.CommonSession.Message);
            }

            //as long as no error
            if (model.CommonSession.ExceptionInd == true || model.CommonSession.CallSuccessInd == false)
            {
                message = model.CommonSession.Message;
                return false;
            }

            //write model to database
            else
            {
                return Upgrade(databaseName, model.RowsList, out message);
            }
        }

        bool Upgrade(string databaseName, List<RefIndustryAreaModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefIndustryArea]" +
                                    " ([IndustryId], [IndustryAreaId], [AreaName], [AreaKeyword], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " (@IndustryId, @IndustryAreaId, @AreaName, @AreaKeyword, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefIndustryArea]" +
                             " SET [AreaName] = @AreaName" +
                             "   , [AreaKeyword] = @AreaKeyword" +
                             "   , [DisabledInd] = @DisabledInd" +

                             "   , [UpdateId] = @UpdateId" +
                             "   , [UpdateDate] = @UpdateDate" +

                             " WHERE [IndustryId] = @IndustryId" +
                             "   AND [IndustryAreaId] = @IndustryAreaId" +

                             "   AND ( [AreaName] != @AreaName" +
                             "      OR [AreaKeyword] != @AreaKeyword" +
                             "      OR [DisabledInd] != @DisabledInd" +
                             "       ); ";

            // The three-part table names in the SQL choose the target database, so the
            // connection's default database does not decide where rows go. The escaping above
            // turns a name such as ab]c into [ab]]c], so the closing bracket stays inside the
            // identifier.
            using (SqlConnection conn = new SqlConnection(Variables.connectionString))
            {
                int recsAffected = 0;
                // Open and BeginTransaction sit outside the try, so a failure here propagates as
                // an exception instead of a false return.
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                SqlTransaction trans = conn.BeginTransaction("Upgrade" + databaseName);
                try
                {
                    cmd.Connection = conn;
                    // ADO.NET refuses to run a command on a connection with a pending local
                    // transaction unless the command is enlisted in it, so this must be set before
                    // the first ExecuteReader.
                    cmd.Transaction = trans;

                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@IndustryId", model[ix].IndustryId);
                        cmd.Parameters.AddWithValue("@IndustryAreaId", model[ix].IndustryAreaId);
                        cmd.Parameters.AddWithValue("@AreaName", (object)model[ix].AreaName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@AreaKeyword", (object)model[ix].AreaKeyword ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@DisabledInd", model[ix].DisabledInd);
                        cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                        cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                        cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                        cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                        // if both are key fields found
                        int recsFound = 0;
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefIndustryArea]" +
                                            " WHERE [IndustryId] = @IndustryId" +
                                            "   AND [IndustryAreaId] = @IndustryAreaId; ";
                        
                        // COUNT(1) returns exactly one row, so this loop reads once. recsFound
                        // ends as the number of stored rows with this key pair: 0 for a new pair
                        // (insert) and 1 for an existing one (update).
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            recsFound = dr.GetInt32(0);
                        }
                        // The reader must be closed before the same connection can run the insert
                        // or update below.
                        dr.Close();

                        // if nothing was found, then ADD, else do EDIT
                        if (recsFound == 0)
                            cmd.CommandText = addSQL;
                        else
                            cmd.CommandText = editSQL;

                        // The update touches a row only when AreaName, AreaKeyword or DisabledInd
                        // differs, and it leaves CreateId and CreateDate as stored, so an
                        // unchanged row adds 0 here. Because != is not true when either side is
                        // NULL, a change that only moves a column to or from NULL does not satisfy
                        // the filter.
                        recsAffected += cmd.ExecuteNonQuery();
                    }

                    // test if there are rows found in the link file
                    if (model.Count > 0)
                    {
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefIndustryArea]; ";
                        cmd.Parameters.Clear();
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            int recsTotal = dr.GetInt32(0);
                        }
                        dr.Close();
                    }

                    //no errors so commit
                    trans.Commit();
                    conn.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // The first error's text is kept, and a rollback failure is appended after it
                    // in the form "<error>, Rollback error: <rollback error>".
                    message = ex.Message;
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception e2)
                    {
                        message += ", Rollback error: " + e2.Message;
                    }

                    //something went wrong so rollback
                    return false;
                }
            }
        }
    }
}

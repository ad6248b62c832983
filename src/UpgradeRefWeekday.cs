/*
 * Parses a web service's JSON reply into a return model and merges its weekday rows into
 * RefWeekday of the named database. Driver refuses replies that fail to parse, parse to null, or
 * carry an exception or unsuccessful flag in CommonSession. Otherwise it calls Upgrade with
 * RowsList. Upgrade keys each row on WeekdayNo inside one transaction, inserting absent days and
 * rewriting present ones in full. After a table count it commits, and any error on the way rolls
 * back every day written in the call.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefWeekday
    {
        private const string myName = "UpgradeRefWeekday";
        private const string myTable = "RefWeekday";
        private string showMessage = "";

        /// <summary>
        /// Three kinds of input give false before the database is touched: text that is not valid
        /// JSON, a reply that parses to null, and a session flag reporting failure.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefWeekdayReturnModel model = new UpgradeRefWeekdayReturnModel();

            //convert string to model
            try
            {
                // A null model from an empty or "null" reply is not caught here; it is refused
                // below.
                model = JsonConvert.DeserializeObject<UpgradeRefWeekdayReturnModel>(webResponse);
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

        /// <summary>
        /// Upserts keyed on WeekdayNo and returns true only after Commit; on error, message holds
        /// the exception text and the batch is rolled back.
        /// </summary>
        bool Upgrade(string databaseName, List<RefWeekdayModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefWeekday]" +
                                    " ([WeekdayNo], [WeekdayLongName], [WeekdayShortName], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " (@WeekdayNo, @WeekdayLongName, @WeekdayShortName, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefWeekday]" +
                             " SET [WeekdayLongName] = @WeekdayLongName" +
                             "   , [WeekdayShortName] = @WeekdayShortName" +

                             "   , [CreateId] = @CreateId" +
                             "   , [CreateDate] = @CreateDate" +
                             "   , [UpdateId] = @UpdateId" +
                             "   , [UpdateDate] = @UpdateDate" +

                             " WHERE [WeekdayNo] = @WeekdayNo; ";

            // A new connection is opened for each call and disposed by using, so no connection or
            // transaction outlives Upgrade.
            using (SqlConnection conn = new SqlConnection(Variables.connectionString))
            {
                int recsAffected = 0;
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                SqlTransaction trans = conn.BeginTransaction("Upgrade" + databaseName);
                try
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    // Each row does a lookup and then one write, so n rows cost 2n round trips
                    // plus the final count.
                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        cmd.Parameters.Clear();
                        // WeekdayNo is bound as received and is the only column the lookup and the
                        // update match on.
                        cmd.Parameters.AddWithValue("@WeekdayNo", model[ix].WeekdayNo);
                        cmd.Parameters.AddWithValue("@WeekdayLongName", (object)model[ix].WeekdayLongName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@WeekdayShortName", (object)model[ix].WeekdayShortName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                        cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                        cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                        cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                        // if both are key fields found
                        int recsFound = 0;
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefWeekday]" +
                                            " WHERE [WeekdayNo] = @WeekdayNo; ";
                        
                        // The one COUNT row sets recsFound, for example 0 for a day not yet
                        // stored, which selects addSQL.
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            recsFound = dr.GetInt32(0);
                        }
                        dr.Close();

                        // if nothing was found, then ADD, else do EDIT
                        if (recsFound == 0)
                            cmd.CommandText = addSQL;
                        else
                            cmd.CommandText = editSQL;

                        // The update has no change filter and rewrites the names and all four
                        // create and update columns, so every existing day adds 1.
                        recsAffected += cmd.ExecuteNonQuery();
                    }

                    // test if there are rows found in the link file
                    cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefWeekday]; ";
                    // The count shares the transaction, so an error from it rolls back the weekday
                    // rows written above.
                    SqlDataReader dr1 = cmd.ExecuteReader();
                    while (dr1.Read())
                    {
                        int recsTotal = dr1.GetInt32(0);
                    }
                    dr1.Close();

                    //no errors so commit
                    trans.Commit();
                    conn.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // message takes the first exception's text; a rollback error is appended
                    // below, and the method returns false either way.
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

/*
 * Parses a web service's JSON reply into a return model and merges its topic rows into RefTopic of
 * the named database. Driver turns a parse error, a null model or a CommonSession error flag into
 * a false return with a message. Otherwise it calls Upgrade with RowsList. Upgrade checks each row
 * by TopicId within one transaction, inserting new topics and updating existing ones only where
 * content differs. It counts the table and commits, rolling everything back on any error before
 * that.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefTopic
    {
        private const string myName = "UpgradeRefTopic";
        private const string myTable = "RefTopic";
        private string showMessage = "";

        /// <summary>
        /// On success message is whatever Upgrade set, empty after a commit. The service's own
        /// message is logged whenever it is non-empty.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefTopicReturnModel model = new UpgradeRefTopicReturnModel();

            //convert string to model
            try
            {
                // An empty or "null" reply gives a null model with no exception, and is refused
                // below.
                model = JsonConvert.DeserializeObject<UpgradeRefTopicReturnModel>(webResponse);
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
        /// Upserts by TopicId alone; the change filter in editSQL keeps unchanged topics untouched.
        /// </summary>
        bool Upgrade(string databaseName, List<RefTopicModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefTopic]" +
                                    " ([TopicId], [TopicName], [TopicKeyword], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " (@TopicId, @TopicName, @TopicKeyword, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefTopic]" +
                             " SET [TopicName] = @TopicName" +
                             "   , [TopicKeyword] = @TopicKeyword" +
                             "   , [DisabledInd] = @DisabledInd" +

                             "   , [UpdateId] = @UpdateId" +
                             "   , [UpdateDate] = @UpdateDate" +

                             " WHERE [TopicId] = @TopicId" +

                             "   AND ( [TopicName] != @TopicName" +
                             "      OR [TopicKeyword] != @TopicKeyword" +
                             "      OR [DisabledInd] != @DisabledInd" +
                             "       ); ";

            // Each call opens its own connection, and the using block disposes it on every path,
            // including the early false return from the catch.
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

                    // Rows are written in list order. A TopicId repeated later in the list finds
                    // the earlier insert, because both run on the same transaction.
                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@TopicId", model[ix].TopicId);
                        // Null names and keywords are sent as DBNull so the parameters count as
                        // supplied.
                        cmd.Parameters.AddWithValue("@TopicName", (object)model[ix].TopicName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@TopicKeyword", (object)model[ix].TopicKeyword ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@DisabledInd", model[ix].DisabledInd);
                        cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                        cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                        cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                        cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                        // if both are key fields found
                        int recsFound = 0;
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefTopic]" +
                                            " WHERE [TopicId] = @TopicId; ";
                        
                        // After the lookup, recsFound is 0 or the stored count, for example 1 when
                        // the TopicId exists, which switches the command text to editSQL.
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

                        // The update needs TopicId to match and at least one of TopicName,
                        // TopicKeyword or DisabledInd to differ. CreateId and CreateDate are never
                        // changed, and an unchanged topic adds 0. Because != with a NULL side is
                        // not true, a change only to or from NULL leaves the row as stored.
                        recsAffected += cmd.ExecuteNonQuery();
                    }

                    // test if there are rows found in the link file
                    cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefTopic]; ";
                    // This runs after the loop on the still-open transaction, so its failure also
                    // reverts the topic writes.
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
                    message = ex.Message;
                    try
                    {
                        // A failing rollback adds ", Rollback error: " and its text to the first
                        // error before false is returned.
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

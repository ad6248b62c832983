/*
 * Parses a web service's JSON reply into a return model and merges its preference rows into
 * RefPreferences of the named database. Only rows whose ApplicationId appears in
 * Variables.relevantApplicationId are written; all others are skipped without notice. Driver
 * rejects unparsable, null or service-flagged replies before calling Upgrade with RowsList.
 * Upgrade identifies a row by ApplicationId, ExecutableId and Keyword together, inserting when no
 * stored row has that triple and rewriting every other column when one does. All writes share one
 * transaction, committed after a final table count and rolled back on any error inside it.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefPreferences
    {
        private const string myName = "UpgradeRefPreferences";
        private const string myTable = "RefPreferences";
        private string showMessage = "";

        /// <summary>
        /// Returns true only when the reply parses, CommonSession reports success without
        /// exception, and Upgrade commits. Otherwise message says which step failed.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefPreferencesReturnModel model = new UpgradeRefPreferencesReturnModel();

            //convert string to model
            try
            {
                // An empty or "null" reply yields a null model without an exception, which is
                // refused below.
                model = JsonConvert.DeserializeObject<UpgradeRefPreferencesReturnModel>(webResponse);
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
        /// Filters rows by application, then upserts the kept ones on the three-column key in one
        /// transaction. A false return means nothing from this call was kept.
        /// </summary>
        bool Upgrade(string databaseName, List<RefPreferencesModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefPreferences]" +
                                    " ( [ApplicationId], [ExecutableId], [PreferenceSubjectId]" +
                                    ", [PreferenceSubjectId2], [PreferenceSubjectId3]" +
                                    ", [Keyword], [PreferenceName], [ShortName], [Description]" +
                                    ", [SortSeq], [SystemOnlyInd], [DataTypeId]" +
                                    ", [Value]" +
                                    ", [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " ( @ApplicationId, @ExecutableId, @PreferenceSubjectId" +
                                    ", @PreferenceSubjectId2, @PreferenceSubjectId3" +
                                    ", @Keyword, @PreferenceName, @ShortName, @Description" +
                                    ", @SortSeq, @SystemOnlyInd, @DataTypeId" +
                                    ", @Value" +
                                    ", @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefPreferences]" +
                             " SET [PreferenceSubjectId] = @PreferenceSubjectId" +
                             " , [PreferenceSubjectId2] = @PreferenceSubjectId2" +
                             " , [PreferenceSubjectId3] = @PreferenceSubjectId3" +

                             " , [PreferenceName] = @PreferenceName" +
                             " , [ShortName] = @ShortName" +
                             " , [Description] = @Description" +

                             " , [SortSeq] = @SortSeq" +
                             " , [SystemOnlyInd] = @SystemOnlyInd" +
                             " , [DataTypeId] = @DataTypeId" +
                             " , [Value] = @Value" +
                             " , [DisabledInd] = @DisabledInd" +

                             " , [CreateId] = @CreateId" +
                             " , [CreateDate] = @CreateDate" +
                             " , [UpdateId] = @UpdateId" +
                             " , [UpdateDate] = @UpdateDate" +

                             " WHERE [ApplicationId] = @ApplicationId" +
                             "   AND [ExecutableId] = @ExecutableId" +
                             "   AND [Keyword] = @Keyword; ";



            // Targeting uses three-part names, so databaseName, with any ] doubled, decides the
            // database, not the connection string.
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

                    // A null RowsList throws here inside the try and returns false after rollback.
                    // An empty list, or one with no relevant rows, commits without writing and
                    // returns true.
                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        // bool for if found
                        bool relevantAppId = false;
                        // A linear scan of the relevant-id list for each row. For example, with
                        // relevant ids 1 and 3, a row with ApplicationId 3 is kept and one with
                        // ApplicationId 2 is skipped. An empty list skips every row.
                        for (int iy = 0; iy < Variables.relevantApplicationId.Count; iy++)
                        {
                            if (Variables.relevantApplicationId[iy] == model[ix].ApplicationId)
                            {
                                relevantAppId = true;
                                break;
                            }
                        }

                        // Skipped rows leave the command untouched, so the next kept row still
                        // starts by clearing parameters.
                        if (relevantAppId)
                        {
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@ApplicationId", model[ix].ApplicationId);
                            cmd.Parameters.AddWithValue("@ExecutableId", model[ix].ExecutableId);
                            cmd.Parameters.AddWithValue("@PreferenceSubjectId", model[ix].PreferenceSubjectId);
                            cmd.Parameters.AddWithValue("@PreferenceSubjectId2", model[ix].PreferenceSubjectId2);
                            cmd.Parameters.AddWithValue("@PreferenceSubjectId3", model[ix].PreferenceSubjectId3);
                            // Keyword is part of the key. A null Keyword is sent as SQL NULL,
                            // which = never matches, so the lookup counts 0 and the row is
                            // inserted again on every call.
                            cmd.Parameters.AddWithValue("@Keyword", (object)model[ix].Keyword ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@PreferenceName", (object)model[ix].PreferenceName ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@ShortName", (object)model[ix].ShortName ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@Description", (object)model[ix].Description ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@SortSeq", model[ix].SortSeq);
                            cmd.Parameters.AddWithValue("@SystemOnlyInd", model[ix].SystemOnlyInd);
                            cmd.Parameters.AddWithValue("@DataTypeId", model[ix].DataTypeId);
                            cmd.Parameters.AddWithValue("@Value", (object)model[ix].Value ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@DisabledInd", model[ix].DisabledInd);
                            cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                            cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                            cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                            cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                            // if both are key fields found
                            int recsFound = 0;
                            // The three-column lookup mirrors the update's WHERE clause, so the
                            // insert is chosen exactly when the update would find no row.
                            cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferences]" +
                                                " WHERE [ApplicationId] = @ApplicationId" +
                                                "   AND [ExecutableId] = @ExecutableId" +
                                                "   AND [Keyword] = @Keyword; ";

                            // COUNT returns one row, so recsFound is the number of stored rows
                            // with this key, and anything above 0 selects the update.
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

                            // The update sets every non-key column, create fields included,
                            // without comparing old values, so each existing kept row adds 1.
                            recsAffected += cmd.ExecuteNonQuery();
                        }
                    }

                    // test if there are rows found in the link file
                    cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferences]; ";
                    // Runs whether or not any row was kept; an error here is caught below and
                    // rolls back the rows written in the loop.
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
                        // Rollback undoes every insert and update made in this call, because all
                        // of them ran on this transaction.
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

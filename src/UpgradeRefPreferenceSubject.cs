/*
 * Parses a web service's JSON reply into a return model and merges its preference-subject rows
 * into RefPreferenceSubject of the named database. Driver stops on a parse error, a null model, or
 * a CommonSession that reports an exception or failed call. On success it passes RowsList to
 * Upgrade. Upgrade matches rows by PreferenceSubjectId inside one transaction, inserts new ones
 * and rewrites existing ones. It finishes with a whole-table count before committing, so a failure
 * at any step leaves the table as it was before the call.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefPreferenceSubject
    {
        private const string myName = "UpgradeRefPreferenceSubject";
        private const string myTable = "RefPreferenceSubject";
        private string showMessage = "";

        /// <summary>
        /// The bool result and message are the only outputs. The model, the connection and the
        /// transaction all live within this call.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefPreferenceSubjectReturnModel model = new UpgradeRefPreferenceSubjectReturnModel();

            //convert string to model
            try
            {
                // A null model from an empty or "null" reply is not caught here; it is refused
                // below.
                model = JsonConvert.DeserializeObject<UpgradeRefPreferenceSubjectReturnModel>(webResponse);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // Guards the CommonSession reads below against a reply that parsed to nothing, giving
            // a fixed message instead of a null dereference.
            if (model == null)
            {
                message = "The web service reply holds no data";
                return false;
            }

            //save any diagnostics information as a log
            if (model.CommonSession.Message != "")
            {
                // The message is logged before the flags are tested, so a failed call's text is
                // both logged and returned.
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
        /// Inserts or overwrites every received row keyed on PreferenceSubjectId. Returns true only
        /// after Commit succeeds.
        /// </summary>
        bool Upgrade(string databaseName, List<RefPreferenceSubjectModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefPreferenceSubject]" +
                                    " ([PreferenceSubjectId], [SubjectName], [ShortName], [Keyword], [SortSeq], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " (@PreferenceSubjectId, @SubjectName, @ShortName, @Keyword, @SortSeq, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefPreferenceSubject]" +
                             " SET [SubjectName] = @SubjectName" +
                             "   , [ShortName] = @ShortName" +
                             "   , [Keyword] = @Keyword" +
                             "   , [SortSeq] = @SortSeq" +
                             "   , [DisabledInd] = @DisabledInd" +

                             "   , [CreateId] = @CreateId" +
                             "   , [CreateDate] = @CreateDate" +
                             "   , [UpdateId] = @UpdateId" +
                             "   , [UpdateDate] = @UpdateDate" +

                             " WHERE [PreferenceSubjectId] = @PreferenceSubjectId; ";

            // The SQL addresses the table by database, schema and name, so rows go to databaseName
            // whatever database the connection string names.
            using (SqlConnection conn = new SqlConnection(Variables.connectionString))
            {
                int recsAffected = 0;
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                // The transaction name is built from the escaped database name, so one name may
                // hold the doubled brackets.
                SqlTransaction trans = conn.BeginTransaction("Upgrade" + databaseName);
                try
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        cmd.Parameters.Clear();
                        // PreferenceSubjectId is the only key, used by both the lookup and the
                        // update's WHERE clause.
                        cmd.Parameters.AddWithValue("@PreferenceSubjectId", model[ix].PreferenceSubjectId);
                        cmd.Parameters.AddWithValue("@SubjectName", (object)model[ix].SubjectName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ShortName", (object)model[ix].ShortName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Keyword", (object)model[ix].Keyword ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@SortSeq", model[ix].SortSeq);
                        cmd.Parameters.AddWithValue("@DisabledInd", model[ix].DisabledInd);
                        cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                        cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                        cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                        cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                        // if both are key fields found
                        int recsFound = 0;
                        // Reusing the parameters already on the command, this lookup finds whether
                        // the key is stored. The ! after it decides between addSQL and editSQL.
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferenceSubject]" +
                                            " WHERE [PreferenceSubjectId] = @PreferenceSubjectId; ";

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

                        // For an existing key the update rewrites every column, create fields
                        // included. The insert is taken only when the count was 0, so a key
                        // present twice in the reply is inserted once and then updated.
                        recsAffected += cmd.ExecuteNonQuery();
                    }

                    // test if there are rows found in the link file
                    cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferenceSubject]; ";
                    // An error from this count falls into the catch below and undoes the writes of
                    // the loop.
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
                    // Only exceptions raised inside the try reach here; message gets the exception
                    // text and the method returns false after rollback.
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

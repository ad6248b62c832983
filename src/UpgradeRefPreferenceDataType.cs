/*
 * Parses a web service's JSON reply into a return model and merges its data-type rows into
 * RefPreferenceDataType of the named database. Driver rejects unparsable, null or service-flagged
 * replies, and only then calls Upgrade with RowsList. Upgrade runs every row inside one
 * transaction. It looks each row up by DataTypeId and inserts it when absent or overwrites every
 * non-key column when present. It then counts the table and commits, and any error before the
 * commit rolls back all rows of the call.
 */
using MMLibD;
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ObbeVel
{
    internal class UpgradeRefPreferenceDataType
    {
        private const string myName = "UpgradeRefPreferenceDataType";
        private const string myTable = "RefPreferenceDataType";
        private string showMessage = "";

        /// <summary>
        /// Either session flag alone refuses the reply. For example, ExceptionInd false with
        /// CallSuccessInd false still returns false, and message is empty if the service sent no
        /// text.
        /// </summary>
        internal bool Driver(string databaseName, string webResponse, out string message)
        {
            UpgradeRefPreferenceDataTypeReturnModel model = new UpgradeRefPreferenceDataTypeReturnModel();

            //convert string to model
            try
            {
                // A null result from an empty or "null" reply is not caught here; it is refused
                // below.
                model = JsonConvert.DeserializeObject<UpgradeRefPreferenceDataTypeReturnModel>(webResponse);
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
        /// Upserts keyed on DataTypeId alone. Returns true after commit, or false with the
        /// exception text after rolling back.
        /// </summary>
        bool Upgrade(string databaseName, List<RefPreferenceDataTypeModel> model, out string message)
        {
            message = "";

            //escape closing brackets in the database name
            databaseName = (databaseName ?? "").Replace("]", "]]");

            //SQL to add record
            string addSQL = "INSERT INTO [" + databaseName + "].[dbo].[RefPreferenceDataType]" +
                                    " ([DataTypeId], [DataTypeName], [ShortName], [Keyword], [Description], [SortSeq], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate])" +
                            "  VALUES" +
                                    " (@DataTypeId, @DataTypeName, @ShortName, @Keyword, @Description, @SortSeq, @DisabledInd, @CreateId, @CreateDate, @UpdateId, @UpdateDate); ";

            // SQL to edit record, including filter that edits must be in both local and online record
            string editSQL = "UPDATE [" + databaseName + "].[dbo].[RefPreferenceDataType]" +
                             " SET [DataTypeName] = @DataTypeName" +
                             "   , [ShortName] = @ShortName" +
                             "   , [Keyword] = @Keyword" +
                             "   , [Description] = @Description" +
                             "   , [SortSeq] = @SortSeq" +
                             "   , [DisabledInd] = @DisabledInd" +

                             "   , [CreateId] = @CreateId" +
                             "   , [CreateDate] = @CreateDate" +
                             "   , [UpdateId] = @UpdateId" +
                             "   , [UpdateDate] = @UpdateDate" +

                             " WHERE [DataTypeId] = @DataTypeId; ";


            using (SqlConnection conn = new SqlConnection(Variables.connectionString))
            {
                int recsAffected = 0;
                conn.Open();
                // A single command object is reused for the lookup, the write and the final count,
                // with its text and parameters replaced for each step.
                SqlCommand cmd = conn.CreateCommand();
                SqlTransaction trans = conn.BeginTransaction("Upgrade" + databaseName);
                try
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;

                    // A null RowsList throws at model.Count inside the try and so returns false
                    // after rollback. An empty list writes nothing but still runs the final count
                    // and commits.
                    for (int ix = 0; ix < model.Count; ix++)
                    {
                        // Clearing first makes each row's statements carry only this row's values,
                        // not those of the row before.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@DataTypeId", model[ix].DataTypeId);
                        // A parameter whose value is null counts as not supplied, so null strings
                        // are sent as DBNull, which stores SQL NULL.
                        cmd.Parameters.AddWithValue("@DataTypeName", (object)model[ix].DataTypeName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ShortName", (object)model[ix].ShortName ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Keyword", (object)model[ix].Keyword ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Description", (object)model[ix].Description ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@SortSeq", model[ix].SortSeq);
                        cmd.Parameters.AddWithValue("@DisabledInd", model[ix].DisabledInd);
                        cmd.Parameters.AddWithValue("@CreateId", model[ix].CreateId);
                        cmd.Parameters.AddWithValue("@CreateDate", model[ix].CreateDate);
                        cmd.Parameters.AddWithValue("@UpdateId", model[ix].UpdateId);
                        cmd.Parameters.AddWithValue("@UpdateDate", model[ix].UpdateDate);

                        // if both are key fields found
                        int recsFound = 0;
                        cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferenceDataType]" +
                                            " WHERE [DataTypeId] = @DataTypeId; ";
                        
                        // The single COUNT row sets recsFound, for example 1 when DataTypeId
                        // already exists, which selects the update.
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            recsFound = dr.GetInt32(0);
                        }
                        // Closing here is required; the connection cannot run the next command
                        // while this reader is open.
                        dr.Close();

                        // if nothing was found, then ADD, else do EDIT
                        if (recsFound == 0)
                            cmd.CommandText = addSQL;
                        else
                            cmd.CommandText = editSQL;

                        // The update has no change filter, so an existing row is rewritten in
                        // full, CreateId and CreateDate included, and each adds 1 here even when
                        // nothing differs.
                        recsAffected += cmd.ExecuteNonQuery();
                    }

                    // test if there are rows found in the link file
                    cmd.CommandText = "SELECT COUNT(1) FROM [" + databaseName + "].[dbo].[RefPreferenceDataType]; ";
                    // This count runs even when no rows were sent. Being inside the try, an error
                    // from it still rolls back the rows written above.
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
                        // If the rollback itself fails, its message is added to the first error
                        // instead of hiding it.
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

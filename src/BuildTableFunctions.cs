/*
 * Registers the install application for the current company in the MMMain database.
 * UserApplication first makes sure a UserApplication row exists for MMLibM.Variables.companyId and
 * Variables.installApplicationId. It then copies that application's program rows from
 * RefApplicationExecutable into UserApplicationExecutable. Both steps run through one command
 * inside one named transaction, so either every row is written or, on error, all are rolled back
 * and the error text is returned in message.
 */
using MMLibL;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;

namespace ObbeVel
{
    public class BuildTableFunctions
    {
        /// <summary>
        /// Returns true after commit. Returns false with the exception text, plus ", Rollback
        /// error: " and a second text when the rollback itself fails.
        /// </summary>
        internal bool UserApplication(out string message)
        {
            message = "";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                SqlTransaction transaction =
                    myConnection.BeginTransaction("BuildUserApplication");

                try
                {
                    myCommand.Connection = myConnection;
                    // A command run on a connection with an open local transaction must carry that
                    // transaction, so it is set before the first query.
                    myCommand.Transaction = transaction;

                    int intCtApplication = 0;

                    myCommand.CommandText =
                        "SELECT COUNT(1) " +
                        "FROM [MMMain].[dbo].[UserApplication] " +
                        "WHERE [CompanyId] = @CompanyId AND [ApplicationId] = @ApplicationId; ";
                    myCommand.Parameters.AddWithValue("@CompanyId", MMLibM.Variables.companyId);
                    myCommand.Parameters.AddWithValue("@ApplicationId", Variables.installApplicationId);
                    // The count query returns one row. Its reader is closed before the insert,
                    // since the connection holds only one open reader at a time unless multiple
                    // active result sets are enabled.
                    SqlDataReader myReader1 = myCommand.ExecuteReader();
                    while (myReader1.Read())
                    {
                        intCtApplication = myReader1.GetInt32(0);
                    }
                    myReader1.Close();

                    // The application row is added only when none exists for this company and
                    // application id; an existing row is left as it is.
                    if (intCtApplication == 0)
                    {
                        // The new row starts with empty Hash and Salt and DisabledInd 0. @UpdateId
                        // fills both CreateId and UpdateId, and GETUTCDATE stamps both dates on
                        // the server in UTC.
                        myCommand.CommandText =
                            "INSERT INTO [MMMain].[dbo].[UserApplication] ([CompanyId], [ApplicationId], [Hash], [Salt], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate]) " +
                                "VALUES (@CompanyId, @ApplicationId, '', '', 0, @UpdateId, GETUTCDATE(), @UpdateId, GETUTCDATE()); ";
                        // The same command object is reused, so its parameters are cleared and
                        // bound again for each statement.
                        myCommand.Parameters.Clear();
                        myCommand.Parameters.AddWithValue("@CompanyId", MMLibM.Variables.companyId);
                        myCommand.Parameters.AddWithValue("@ApplicationId", Variables.installApplicationId);
                        myCommand.Parameters.AddWithValue("@UpdateId", MMLibM.Variables.userId);
                        myCommand.ExecuteNonQuery();
                    }

                    // Copies every enabled, non-website program of the application that is not yet
                    // registered for the company; the NOT IN filter makes a rerun add only new programs.
                    myCommand.CommandText =
                        "INSERT INTO [MMMain].[dbo].[UserApplicationExecutable] ([CompanyId], [ApplicationId], [ExecutableId], [Hash], [Salt], [DisabledInd], [CreateId], [CreateDate], [UpdateId], [UpdateDate]) " +
                            "SELECT @CompanyId, [ApplicationId], [ExecutableId], '', '', [DisabledInd], @UpdateId, GETUTCDATE(), @UpdateId, GETUTCDATE() " +
                                "FROM [MMMain].[dbo].[RefApplicationExecutable] " +
                                "WHERE [ApplicationId] = @ApplicationId " +
                                    "AND [WebsiteInd] = 0 " +
                                    "AND [DisabledInd] = 0 " +
                                    "AND [ExecutableId] NOT IN " +
                                        "( SELECT [ExecutableId] " +
                                            "FROM [MMMain].[dbo].[UserApplicationExecutable] " +
                                            "WHERE [CompanyId] = @CompanyId AND [ApplicationId] = @ApplicationId ) " +
                                "ORDER BY [ApplicationId], [ExecutableId]; ";
                    // These are the same three values as the insert above, bound afresh after the
                    // clear.
                    myCommand.Parameters.Clear();
                    myCommand.Parameters.AddWithValue("@CompanyId", MMLibM.Variables.companyId);
                    myCommand.Parameters.AddWithValue("@ApplicationId", Variables.installApplicationId);
                    myCommand.Parameters.AddWithValue("@UpdateId", MMLibM.Variables.userId);
                    // Copied rows take DisabledInd from the source, which the filter limits to 0.
                    // A rerun with nothing new inserts zero rows and still commits.
                    myCommand.ExecuteNonQuery();

                    transaction.Commit();
                    myConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    // The rollback has its own try, so a failure there is added to message instead
                    // of replacing the first error.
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

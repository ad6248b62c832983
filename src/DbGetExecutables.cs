/*
 * Loads the enabled programs that the company has for the chosen application into two shared lists
 * on Variables, one of ids and one of keywords, kept in step by index. Select reports any failure
 * as false with the exception's message rather than throwing.
 */
using System;
using System.Data.SqlClient;

namespace ObbeVel
{
    /// <summary>
    /// Reads the programs registered for the installed application.
    /// </summary>
    public class DbGetExecutables
    {
        /// <summary>
        /// Fills Variables.installExecutableId and installExecutableKeyword with the enabled
        /// programs of Variables.installApplicationId in UserApplicationExecutable for the company.
        /// </summary>
        internal bool Select(out string message)
        {
            message = "";
            // Both lists are emptied first, so a failed call leaves them empty or holding only the
            // rows read before the error, never the previous result.
            Variables.installExecutableId.Clear();
            Variables.installExecutableKeyword.Clear();

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                try
                {
                    myConnection.Open();

                    SqlCommand myCommand = myConnection.CreateCommand();
                    // The inner join keeps only user rows that have a matching
                    // RefApplicationExecutable row on both ApplicationId and ExecutableId;
                    // ordering by ExecutableId fixes the order of both lists.
                    myCommand.CommandText =
                        "SELECT [UAE].[ExecutableId], [RAE].[ExecutableKeyword] " +
                        "FROM [MMMain].[dbo].[UserApplicationExecutable] [UAE] " +
                            "INNER JOIN [MMMain].[dbo].[RefApplicationExecutable] [RAE] " +
                                "ON [RAE].[ApplicationId] = [UAE].[ApplicationId] " +
                                "AND [RAE].[ExecutableId] = [UAE].[ExecutableId] " +
                        "WHERE [UAE].[CompanyId] = @CompanyId " +
                            "AND [UAE].[ApplicationId] = @ApplicationId " +
                            "AND [UAE].[DisabledInd] = 0 " +
                        "ORDER BY [UAE].[ExecutableId]; ";
                    myCommand.Parameters.AddWithValue("@CompanyId", MMLibM.Variables.companyId);
                    myCommand.Parameters.AddWithValue("@ApplicationId", Variables.installApplicationId);
                    SqlDataReader myReader1 = myCommand.ExecuteReader();
                    while (myReader1.Read())
                    {
                        // Id and keyword are added together for each row, so after a successful
                        // read index i of one list matches index i of the other.
                        Variables.installExecutableId.Add(myReader1.GetInt32(0));
                        Variables.installExecutableKeyword.Add(myReader1.GetString(1));
                    }
                    myReader1.Close();

                    myConnection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    return false;
                }
            }
        }
    }
}

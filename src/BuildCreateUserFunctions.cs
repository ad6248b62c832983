/*
 * Checks for and creates SQL Server logins over the connection in Variables.connectionString.
 * CheckUser counts matching names in SYS.SYSLOGINS, and CreateUser issues CREATE LOGIN. Each
 * method opens its own connection and reports a failure through a false return, with the exception
 * text in message.
 */
using MMLibL;
using System;
using System.Data.SqlClient;

namespace ObbeVel
{
    public class BuildCreateUserFunctions
    {
        /// <summary>
        /// Returns true when the lookup ran, with userExists set when at least one login has that
        /// name. Returns false with the exception text when the query fails. Open sits outside the
        /// try, so a failure to connect reaches the caller as an exception.
        /// </summary>
        internal bool CheckUser(string userId, out bool userExists, out string message)
        {
            message = "";
            userExists = false;
            int intCtUser = 0;

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                try
                {
                    myCommand.Connection = myConnection;
                    myCommand.CommandText =
                        "SELECT COUNT(1) " +
                        "FROM [SYS].[SYSLOGINS] " +
                        "WHERE [Name] = @UserId; ";
                    myCommand.Parameters.AddWithValue("@UserId", userId);
                    SqlDataReader myReader1 = myCommand.ExecuteReader();
                    // COUNT(1) yields exactly one row, so the loop reads it once; GetInt32 matches
                    // the int type that COUNT returns.
                    while (myReader1.Read())
                    {
                        intCtUser = myReader1.GetInt32(0);
                    }
                    myReader1.Close();

                    // Any count above zero counts as found; zero leaves userExists false and still
                    // returns true, because the query itself succeeded.
                    if (intCtUser > 0)
                    {
                        userExists = true;
                    }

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

        internal bool CreateUser(string userId, string password, out string message)
        {
            message = "";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                myConnection.Open();

                SqlCommand myCommand = myConnection.CreateCommand();

                try
                {
                    myCommand.Connection = myConnection;
                    // The login name and password go into the statement text itself. Closing
                    // brackets are doubled inside the bracketed name and single quotes are doubled
                    // inside the N'' literal, and a null becomes empty text.
                    myCommand.CommandText =
                        "CREATE LOGIN [" + (userId ?? "").Replace("]", "]]") +
                        "] WITH PASSWORD = N'" + (password ?? "").Replace("'", "''") + "', " +
                        "DEFAULT_LANGUAGE = [us_english]; ";
                    myCommand.Parameters.Clear();
                    myCommand.ExecuteNonQuery();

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

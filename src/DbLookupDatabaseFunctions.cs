/*
 * Opens a fresh connection from Variables.connectionString on each call, either counting matching
 * rows in sys.databases or running CREATE DATABASE. Both methods return false with the exception's
 * message on any error instead of throwing.
 */
using System;
using System.Data.SqlClient;

namespace ObbeVel
{
    /// <summary>
    /// Looks up and creates databases through the connection in Variables.connectionString.
    /// </summary>
    public class DbLookupDatabaseFunctions
    {
        /// <summary>
        /// The return value only says whether the lookup ran; the answer is in exists, which stays
        /// false when the lookup fails.
        /// </summary>
        internal bool SearchDatabase(string databaseName, out bool exists, out string message)
        {
            message = "";
            exists = false;

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                try
                {
                    myConnection.Open();

                    SqlCommand myCommand = myConnection.CreateCommand();
                    myCommand.CommandText =
                        "SELECT COUNT(1) " +
                        "FROM sys.databases " +
                        "WHERE [name] = @DatabaseName; ";
                    myCommand.Parameters.AddWithValue("@DatabaseName", databaseName);
                    // COUNT(1) comes back as an int, so any count above zero means the name is
                    // present in sys.databases.
                    exists = (int)myCommand.ExecuteScalar() > 0;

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

        /// <summary>
        /// CREATE DATABASE takes no parameters, so the name is bracketed with "]" doubled.
        /// </summary>
        internal bool CreateDatabase(string databaseName, out string message)
        {
            message = "";

            using (SqlConnection myConnection = new SqlConnection(Variables.connectionString))
            {
                try
                {
                    myConnection.Open();

                    SqlCommand myCommand = myConnection.CreateCommand();
                    // Doubling the closing bracket keeps the whole name one identifier, e.g. a]b
                    // is sent as [a]]b].
                    myCommand.CommandText = "CREATE DATABASE [" + (databaseName ?? "").Replace("]", "]]") + "]; ";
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

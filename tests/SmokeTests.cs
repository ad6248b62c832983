using System.Data.SqlClient;
using Xunit;

namespace MMConfigurator.Tests
{
    [Collection("StandIns")]
    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            using (SqlConnection c = new SqlConnection(StandInFixture.ConnectionString))
            {
                c.Open();
                SqlCommand cmd = c.CreateCommand();
                cmd.CommandText = "CREATE DATABASE [X1]";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE TABLE [X1].[dbo].[T] ([A] INT, [B] NVARCHAR(10), [D] DATETIME)";
                cmd.ExecuteNonQuery();
                var tr = c.BeginTransaction("abc");
                cmd.Transaction = tr;
                cmd.CommandText = "INSERT INTO [X1].[dbo].[T] ([A],[B],[D]) VALUES (@A,@B,@D)";
                cmd.Parameters.AddWithValue("@A", 5);
                cmd.Parameters.AddWithValue("@B", "hi");
                cmd.Parameters.AddWithValue("@D", new System.DateTime(2024,1,2,3,4,5));
                Assert.Equal(1, cmd.ExecuteNonQuery());
                tr.Commit();
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT [A],[B],[D] FROM [X1].[dbo].[T] WHERE [A] = @A";
                cmd.Parameters.AddWithValue("@A", 5);
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(5, r.GetInt32(0));
                    Assert.Equal("hi", r.GetString(1));
                    Assert.Equal("2024-01-02 03:04:05.000", r.GetString(2));
                }
            }
        }
    }
}

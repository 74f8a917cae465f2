/*
 * Stores and reads wishes in a SQL Server table and opens a new connection for each call. The
 * connection string comes from the DB_CONNECTION_STRING environment variable when it is set, and
 * from the built-in default otherwise.
 */
using System;
using System.Data.SqlClient;
using WeedingPhotoUploader.web.Models;

namespace WeedingPhotoUploader.web.Services
{
    public class DatabaseService
    {
        private string conString;

        public DatabaseService()
        {
            conString = "Server=tcp:sqlserver.example,1433;Initial Catalog=<database>;Persist Security Info=False;User ID=<user>;Password=<password>;MultipleActiveResultSets=False;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;";
            conString = Environment.GetEnvironmentVariable("DB_CONNECTION_STRING") ?? conString;
        }

        [Obsolete]
        public bool SaveWish(WishViewModel model)
        {
            using (SqlConnection con = new SqlConnection(conString))
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = con;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = "INSERT INTO ZalletroWeedingWishes (Name, Message) VALUES (@Name, @Message)";
                    // Values are passed as parameters, and a null name or message is stored as an
                    // empty string.
                    cmd.Parameters.AddWithValue("@Name", model.Name ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Message", model.Message ?? string.Empty);
                    con.Open();
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }
            // Returns true whenever no exception was thrown; a failed open or insert propagates to
            // the caller.
            return true;
        }

        [Obsolete]
        public IEnumerable<WishViewModel> GetWishes()
        {
            var wishesList = new List<WishViewModel>();
            // There is no ORDER BY, so rows come back in whatever order the database returns.
            var query = "SELECT Name, Message FROM ZalletroWeedingWishes";

            using (var con = new SqlConnection(conString))
            using (var cmd = new SqlCommand(query, con))
            {
                con.Open();
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var nameObj = rdr["Name"];
                        var messageObj = rdr["Message"];

                        wishesList.Add(new WishViewModel
                        {
                            Name = nameObj == DBNull.Value ? string.Empty : nameObj.ToString() ?? string.Empty,
                            Message = messageObj == DBNull.Value ? string.Empty : messageObj.ToString() ?? string.Empty
                        });
                    }
                }
            }

            // The list is fully built before the connection closes, so callers can enumerate it
            // after this method returns.
            return wishesList;
        }
    }
}

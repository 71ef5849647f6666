using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;

namespace PRIDALIN.DBPatch
{
    public static class Database
    {
        /// <summary>
        /// Test mode shows the "Start at DBPatch Number" box.
        /// </summary>
        public static bool IsTest { get; set; } = Convert.ToBoolean(ConfigurationManager.AppSettings["IsTest"]);

        #region "Servers"
        /// <summary>
        /// Asks the SQL Browser of this machine (SQL Server Resolution Protocol, UDP 1434) for its
        /// instances. Gives "Server" for the default instance and "Server\Instance" for others, and
        /// an empty list when nothing answers.
        /// </summary>
        public static List<string> LoadServers()
        {
            List<string> servers = new List<string>();
            using (UdpClient udpclient = new UdpClient())
            {
                udpclient.Client.ReceiveTimeout = 1000;
                try
                {
                    // CLNT_UCAST_EX
                    udpclient.Send(new byte[] { 0x03 }, 1, new IPEndPoint(IPAddress.Loopback, 1434));
                    IPEndPoint remote = null;
                    byte[] response = udpclient.Receive(ref remote);
                    // SVR_RESP: 0x05, a two-byte length, then the instances, each ended by ";;".
                    if (response.Length > 3 && response[0] == 0x05)
                    {
                        string text = Encoding.ASCII.GetString(response, 3, response.Length - 3);
                        foreach (string instance in text.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] fields = instance.Split(';');
                            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i + 1 < fields.Length; i += 2)
                            {
                                values[fields[i]] = fields[i + 1];
                            }
                            string instancename;
                            values.TryGetValue("InstanceName", out instancename);
                            servers.Add(string.Equals(instancename, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? values["ServerName"] : values["ServerName"] + "\\" + instancename);
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }
            return servers;
        }
        #endregion

        #region "Queries"
        /// <summary>
        /// The server's databases whose names begin with dbName, sorted.
        /// </summary>
        public static List<string> GetDatabaseList(DatabaseInfo databaseinfo, string dbName)
        {
            SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
            connectionBuilder.DataSource = databaseinfo.ServerName;
            connectionBuilder.UserID = databaseinfo.UserName;
            connectionBuilder.Password = databaseinfo.Password;
            connectionBuilder.InitialCatalog = "master";
            using (SqlConnection sqlconnect = new SqlConnection(connectionBuilder.ConnectionString))
            {
                return sqlconnect.Query<string>("SELECT name FROM sys.databases WHERE name LIKE @name ORDER BY name", new { name = dbName + "%" }).ToList();
            }
        }

        /// <summary>
        /// Runs the text batch by batch, split on the lines that hold only GO. A SQL error is thrown.
        /// </summary>
        public static string ExecuteSQLQuery(SqlConnection sqlconnect, string sqlquery, SqlTransaction transaction = null)
        {
            foreach (string batch in Regex.Split(sqlquery, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                {
                    using (SqlCommand cmd = new SqlCommand(batch, sqlconnect, transaction))
                    {
                        cmd.CommandTimeout = 0;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            return "Success";
        }

        /// <summary>
        /// Runs a script file as ExecuteSQLQuery does; gives the error's message instead of throwing.
        /// </summary>
        public static string ExecuteScriptFile(string path, SqlConnection sqlconnect)
        {
            try
            {
                return ExecuteSQLQuery(sqlconnect, File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Inserts every item into the table, one column for each public property of T.
        /// </summary>
        public static void BulkInsertData<T>(List<T> data, string table, SqlConnection sqlconnect)
        {
            string[] columns = typeof(T).GetProperties().Select(p => p.Name).ToArray();
            string sqlquery = "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + ")";
            sqlconnect.Execute(sqlquery, data);
        }
        #endregion
    }
}

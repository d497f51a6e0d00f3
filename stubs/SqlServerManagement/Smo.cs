// Stand-in for SMO's Microsoft.SqlServer.Management.Smo (SmoApplication, Server, FailedOperationException):
// the served SMO package cannot run under Mono, so this holds only the members Form1 calls and hands on to
// System.Data.SqlClient against the server that the connection names.
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public static class SmoApplication
    {
        /// <summary>
        /// Lists the default instance on this machine when a server accepts a connection on loopback
        /// port 1433; remote servers are not browsed.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable tbl = new DataTable();
            tbl.Columns.Add("Name", typeof(string));
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    if (client.ConnectAsync("127.0.0.1", 1433).Wait(1000) && client.Connected)
                        tbl.Rows.Add("localhost");
                }
                catch (AggregateException)
                {
                }
            }
            return tbl;
        }
    }

    public class Server
    {
        private readonly ServerConnection connection;

        public Server(ServerConnection serverConnection)
        {
            connection = serverConnection;
        }

        public void AttachDatabase(string name, StringCollection files)
        {
            Run("Attach database", "sp_attach_db", cmd =>
            {
                cmd.Parameters.AddWithValue("@dbname", name);
                for (int i = 0; i < files.Count; i++)
                    cmd.Parameters.AddWithValue("@filename" + (i + 1), files[i]);
            });
        }

        public void DetachDatabase(string databaseName, bool updateStatistics)
        {
            Run("Detach database", "sp_detach_db", cmd =>
            {
                cmd.Parameters.AddWithValue("@dbname", databaseName);
                cmd.Parameters.AddWithValue("@skipchecks", updateStatistics ? "false" : "true");
            });
        }

        /// <summary>
        /// Connects first when the connection is not open; any failure is raised as
        /// FailedOperationException whose base exception is the server's error.
        /// </summary>
        private void Run(string operation, string procedure, Action<SqlCommand> addParameters)
        {
            try
            {
                if (!connection.IsOpen)
                    connection.Connect();
                using (SqlCommand cmd = new SqlCommand(procedure, connection.SqlConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    addParameters(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new FailedOperationException(operation + " failed for Server '" + connection.ServerInstance + "'.", ex);
            }
        }
    }

    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

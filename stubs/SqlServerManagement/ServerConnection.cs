// Stand-in for SMO's Microsoft.SqlServer.Management.Common (ServerConnection, ConnectionFailureException):
// the served SMO package cannot run under Mono, so this holds only the members Form1 calls and hands on to
// System.Data.SqlClient.
using System;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public string ServerInstance { get; set; }
        public bool LoginSecure { get; set; } = true;
        public string Login { get; set; }
        public string Password { get; set; }

        internal SqlConnection SqlConnection { get; private set; }

        internal bool IsOpen
        {
            get { return SqlConnection != null && SqlConnection.State == System.Data.ConnectionState.Open; }
        }

        /// <summary>
        /// Opens a connection to master with these credentials; a failure is raised as
        /// ConnectionFailureException with the server's error inside.
        /// </summary>
        public void Connect()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = ServerInstance;
            builder.InitialCatalog = "master";
            builder.IntegratedSecurity = LoginSecure;
            if (!LoginSecure)
            {
                builder.UserID = Login;
                builder.Password = Password;
            }

            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                conn.Dispose();
                throw new ConnectionFailureException("Failed to connect to server " + ServerInstance + ".", ex);
            }
            SqlConnection = conn;
        }

        /// <summary>Closes the connection that Connect opened, if there is one.</summary>
        public void Disconnect()
        {
            if (SqlConnection != null)
                SqlConnection.Close();
        }
    }

    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

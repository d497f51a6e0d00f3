/*
 * Lets the user attach or detach a SQL Server database and create server logins with access to it.
 * On load the form records the fixed drive roots and lists the SQL Server instances on this
 * machine. Every input change calls SetButtonStatus, which decides which actions are available.
 * Detach and Attach go through SMO and GetConnection. Create User and Setup User go through
 * SetUpUser, which detects the server version over ADO.NET, creates the logins, and for full setup
 * grants them access in the named database. All of these methods read the same control values, and
 * the file check also reads FixDriver.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.MessageBox;

namespace AccountCreator
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Root names of the fixed drives, such as "C:\", filled by LoadDrivers at load time and
        /// read by openFileDialog1_FileOk; it is null until the form has loaded.
        /// </summary>
        string[] FixDriver;
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the dialog with a filter whose pattern is a full file name, so only the fixed data
        /// file can be picked. openFileDialog1_FileOk then turns the chosen file into the folder
        /// label.
        /// </summary>
        private void btnExplore_Click(object sender, EventArgs e)
        {
            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "MDF files(*.MDF)|LORLANIX_Data.MDF";
            openFileDialog1.Multiselect = false;
            openFileDialog1.ShowDialog();

        }

        /// <summary>
        /// Keeps the chosen file's folder only when it lies on a local fixed drive. Any other
        /// outcome empties the label, and through lblDirectory_TextChanged and SetButtonStatus that
        /// disables Attach.
        /// </summary>
        private void openFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
            // IndexOf returns -1 when the name is absent, so idx is -2 then; subtracting 1 steps
            // back over the path separator. For "D:\Data\LORLANIX_Data.MDF", idx is 7 and the
            // folder becomes "D:\Data".
            int idx = openFileDialog1.FileName.ToUpper().IndexOf("LORLANIX_DATA.MDF") - 1;

            if (idx > 0)
            {
                lblDirectory.Text = openFileDialog1.FileName.Substring(0, idx);

                bool valid = true;
                // The folder is kept only when, with "\" added, it starts with a fixed drive root ("C:\");
                // the comparison is case-sensitive and uses the drive names captured at load time.
                for (int i = 0; i < FixDriver.Length; i++)
                {
                    if ((lblDirectory.Text + "\\").IndexOf(FixDriver[i]) == 0)
                    {
                        valid = false;
                        break;
                    }

                }

                // Returning here keeps the folder. Reaching the message means no fixed drive root
                // matched, as for a UNC path such as "\\host\share\Data".
                if (!valid)
                    return;

                MessageBox.Show("The database must be in fixed driver. Not a netword driver.", "Invalid Driver", MessageBoxButtons.OK, MessageBoxIcon.Error);               
                lblDirectory.Text = "";
            }
            else
            {
                // Reached when the file name is absent, or when it starts at index 0 or 1 of the
                // path.
                lblDirectory.Text = "";
            }
        }


        /// <summary>
        /// Drive roots are read before the server list is filled; both steps run once, when the
        /// form loads.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            LoadDrivers();
            LoadServers();
        }


        /// <summary>
        /// Counts the fixed drives in a first pass so the array is sized exactly, then stores their
        /// root names in a second pass over the same GetDrives snapshot.
        /// </summary>
        private void LoadDrivers()
        {
            int cnt = 0;
            int crntCnt = 0;
            DriveInfo[] AllDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in AllDrives)
            {
                if (d.DriveType == DriveType.Fixed)
                    cnt++;
            }
            FixDriver = new string[cnt];
            foreach (DriveInfo d in AllDrives)
            {
                if (d.DriveType == DriveType.Fixed)
                {
                    FixDriver[crntCnt] = d.Name;
                    crntCnt++;
                }
            }

            // Clearing the placeholder text raises lblDirectory_TextChanged, so the buttons start
            // out in the state for an empty folder.
            lblDirectory.Text = "";

        }
        /// <summary>
        /// Lists SQL Server instances by the Name column of the SMO result; the true argument asks
        /// SMO for local instances only. Any exception is shown and leaves the list unfilled.
        /// </summary>
        private void LoadServers()
        {
            try
            {

                DataTable tbl = SmoApplication.EnumAvailableSqlServers(true);

                if (tbl.Rows.Count > 0)
                {
                    cboServer.BeginUpdate();
                    foreach (DataRow row in tbl.Rows)
                        cboServer.Items.Add(row["Name"]);
                    cboServer.EndUpdate();
                }
                else
                {
                    MessageBox.Show("This tool only supports to attach DB into local SQL Server.");
                }

                cboServer.Enabled = true;

            }
            catch (System.Exception exx)
            {
                MessageBox.Show(exx.Message);
            }
        }

        /// <summary>
        /// Detaches the database named in the environment box from the selected instance; the false
        /// argument skips the statistics update. For SMO failures the innermost exception's message
        /// is shown.
        /// </summary>
        private void bthDetach_Click(object sender, EventArgs e)
        {
            ServerConnection conn = GetConnection();
            Server s = new Server(conn);
            try
            {
                if (conn != null)
                {
                    s.DetachDatabase(txtEnvironmentName.Text, false);
                    MessageBox.Show("Detach database is successful.");
                }

            }
            catch (FailedOperationException exFDB)
            {
                MessageBox.Show("Fail to detach database: " + txtEnvironmentName.Text + "\n\r" + exFDB.GetBaseException().Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to detach database: " + txtEnvironmentName.Text + "\n\r" + ex.Message);
            }
            // Runs after success or failure, because both handlers above catch the exception.
            conn.Disconnect();
        }

        /// <summary>
        /// Attaches the data and log files as the database named in the environment box. Both files
        /// must sit directly in the chosen folder under their fixed names; for folder "D:\Data"
        /// each path is "D:\Data\" plus that name. User setup follows at once.
        /// </summary>
        private void btnAttach_Click(object sender, EventArgs e)
        {

            ServerConnection conn = GetConnection();
            StringCollection coll = new StringCollection();
            coll.Add(lblDirectory.Text + "\\LORLANIX_Data.MDF");
            coll.Add(lblDirectory.Text + "\\LORLANIX_Log.LDF");

            Server s = new Server(conn);
            try
            {

                if (conn != null)
                {
                    s.AttachDatabase(txtEnvironmentName.Text, coll);
                    MessageBox.Show("Attach database is successful. Click OK button to set up user.");
                }

                // This call sits inside the try, so a failed attach skips user setup. Null
                // arguments are passed, and btnUser_Click reads neither of them.
                btnUser_Click(null, null);

            }
            catch (FailedOperationException exFDB)
            {
                MessageBox.Show("Fail to attach database: " + txtEnvironmentName.Text + "\n\r" + exFDB.GetBaseException().Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to attach database: " + txtEnvironmentName.Text + "\n\r" + ex.Message);
            }
            conn.Disconnect();


        }

        /// <summary>
        /// Creates only the server logins. For this path SetUpUser always returns true, so the
        /// message always follows.
        /// </summary>
        private void btnCreate_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            if (SetUpUser(true))
            {
                MessageBox.Show("Finish Create User");
            }

            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Creates the logins and grants them access inside the named database. The message appears
        /// only when SetUsersPermission reports success.
        /// </summary>
        private void btnUser_Click(object sender, EventArgs e)
        {

            this.Cursor = Cursors.WaitCursor;
            if (SetUpUser(false))
            {
                MessageBox.Show("Finish Setup User");
            }

            this.Cursor = Cursors.Arrow;
        }
        #region User Control
        /// <summary>
        /// Login and password are editable only when integrated security is off. Text left in them
        /// while disabled stays there, but the connection code reads it only when the box is
        /// unchecked.
        /// </summary>
        private void chkSecurity_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSecurity.Checked)
            {
                txtLogin.Enabled = false;
                txtPassword.Enabled = false;
            }
            else
            {
                txtLogin.Enabled = true;
                txtPassword.Enabled = true;
            }

            SetButtonStatus();
        }

        private void txtEnvironmentName_TextChanged(object sender, EventArgs e)
        {
            SetButtonStatus();
        }

        private void cboServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetButtonStatus();
        }

        private void lblDirectory_TextChanged(object sender, EventArgs e)
        {
            SetButtonStatus();
        }

        private void txtLogin_TextChanged(object sender, EventArgs e)
        {
            SetButtonStatus();
        }

        private void txtPassword_TextChanged(object sender, EventArgs e)
        {
            SetButtonStatus();
        }
        #endregion

        #region ======   Permission Opreation
        /// <summary>
        /// Builds an SMO connection to the instance typed or picked in the combo box, with Windows
        /// or SQL Server authentication depending on the check box, and opens it. A connection
        /// failure is shown in an exception message box, and the object is still returned
        /// unconnected. Other exceptions go to the caller.
        /// </summary>
        private ServerConnection GetConnection()
        {

            ServerConnection conn = new ServerConnection();

            conn.ServerInstance = cboServer.Text;

            if (chkSecurity.Checked)
            {
                conn.LoginSecure = true;
            }
            else
            {
                conn.LoginSecure = false;
                conn.Login = txtLogin.Text;
                conn.Password = txtPassword.Text;

            }

            try
            {
                conn.Connect();
            }

            catch (ConnectionFailureException ex)
            {

                ExceptionMessageBox emsg = new ExceptionMessageBox(ex);

                emsg.Show(this);
            }

            return conn;
        }


        /// <summary>
        /// The server version picks which login statements run; version -1 means detection failed,
        /// so no logins are created. With IsCreateUserOnly set, true is returned in every case.
        /// Otherwise the result is SetUsersPermission's, or false on -1. For example, a 2005 result
        /// with false runs CreateUsers_2005 and then SetUsersPermission.
        /// </summary>
        private bool SetUpUser(bool IsCreateUserOnly )
        {
            bool boolFlag =  true;

            int svrVersion = CheckServerVersion();

            if (svrVersion == 2000)
                CreateUsers_2000();

            if (svrVersion == 2005)
                CreateUsers_2005();


            if (!IsCreateUserOnly)
            {
                boolFlag = false; 
                if (svrVersion > 0)
                    boolFlag = SetUsersPermission();
            }

            return boolFlag;
        }
        #endregion

        /// <summary>
        /// With integrated security off, login and password are trimmed here, while GetConnection
        /// uses them exactly as typed.
        /// </summary>
        private string GetConnectionString(string ServerName, string DateBaseName)
        {
            string connString;

            if (chkSecurity.Checked)
                connString = "Data Source=" + ServerName + ";Initial Catalog=" + DateBaseName + ";Integrated Security=true;";
            else
                connString = "Data Source=" + ServerName + ";Initial Catalog=" + DateBaseName + ";Integrated Security=false;User ID=" + txtLogin.Text.Trim() + ";Password=" + txtPassword.Text.Trim() + ";";

            return connString;
        }

        private int CheckServerVersion()
        {
            int _version = 2000;

            SqlConnection conn = new SqlConnection();

            conn.ConnectionString = GetConnectionString(cboServer.Text.Trim(), "master");

            SqlCommand cmd = new SqlCommand();

            try
            {                


                conn.Open();


                cmd.Connection = conn;

                cmd.CommandText = "select @@Version";

                cmd.CommandType = CommandType.Text;

                string v = cmd.ExecuteScalar().ToString().Replace(" ", "");

                // Only a version string that starts with the 2000 prefix keeps 2000. Any other
                // string counts as 2005 and switches on advanced options, OLE Automation
                // procedures and remote access; a failure in any of these is ignored.
                if (v.IndexOf("MicrosoftSQLServer2000") != 0)
                {
                    _version = 2005;

                    ExecuteCommand(conn, "sp_configure 'show advanced options', 1\n\rRECONFIGURE", CommandType.Text, true);
                    ExecuteCommand(conn, "sp_configure 'Ole Automation Procedures', 1\n\rRECONFIGURE", CommandType.Text, true);
                    ExecuteCommand(conn, "sp_configure 'remote access', 1\n\rRECONFIGURE", CommandType.Text, true);
                    

                }


            }
            catch(Exception ex)
            {
                MessageBox.Show("Fail Create User for WinRecs\n\ref" + ex.Message);
                // A value of -1 makes SetUpUser skip login creation and permission setup.
                _version = -1;
            }

            cmd = null;
            conn.Close();
            return _version;
        }

        /// <summary>
        /// Creates three logins with the older system procedures, checking sysxlogins first so a
        /// rerun does not fail on an existing login. Two of them are then added to sysadmin. The
        /// first failing statement stops the rest and is shown.
        /// </summary>
        private void CreateUsers_2000()
        {

            SqlConnection conn = new SqlConnection();

            conn.ConnectionString = GetConnectionString(cboServer.Text.Trim(), "master");
            try
            {
                conn.Open();

                ExecuteCommand(conn, @"if not exists (select * from dbo.sysxlogins where [name] = N'LORLANIXMain') exec sp_addlogin N'LORLANIXMain', N'<MAIN_LOGIN_PASSWORD>', N'master' ", CommandType.Text);
                ExecuteCommand(conn, @"IF not EXISTS (SELECT * FROM dbo.sysxlogins WHERE name = N'WinRecs') exec sp_addlogin N'Winrecs', N'<WINRECS_LOGIN_PASSWORD>', N'master'", CommandType.Text);
                ExecuteCommand(conn, @"IF not EXISTS (SELECT * FROM dbo.sysxlogins WHERE name = N'LORLANIXHL7') exec sp_addlogin N'LORLANIXHL7', N'<HL7_LOGIN_PASSWORD>', N'master'", CommandType.Text);
                ExecuteCommand(conn, @"EXEC sp_addsrvrolemember @loginame = N'LORLANIXMain', @rolename = N'sysadmin'", CommandType.Text);
                ExecuteCommand(conn, @"EXEC sp_addsrvrolemember @loginame = N'LORLANIXHL7', @rolename = N'sysadmin'", CommandType.Text);

            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail Create User for WinRecs\n\ref" + ex.Message);
            }
            conn.Close();
        }

        /// <summary>
        /// Creates the same three logins with CREATE LOGIN and password policy off, each guarded by
        /// a check in sys.server_principals. The second login gets no default database. Only two of
        /// the logins are added to sysadmin.
        /// </summary>
        private void CreateUsers_2005()
        {

            SqlConnection conn = new SqlConnection();

            conn.ConnectionString = GetConnectionString(cboServer.Text.Trim(), "master");
            try
            {
                conn.Open();

                ExecuteCommand(conn, @"IF not EXISTS (SELECT * FROM sys.server_principals WHERE name = N'LORLANIXMain') CREATE LOGIN  LORLANIXMain with PASSWORD = '<MAIN_LOGIN_PASSWORD>', CHECK_POLICY = OFF, DEFAULT_DATABASE = master ", CommandType.Text);
                ExecuteCommand(conn, @"IF not EXISTS (SELECT * FROM sys.server_principals WHERE name = N'WinRecs') CREATE LOGIN  WinRecs with PASSWORD = '<WINRECS_LOGIN_PASSWORD>', CHECK_POLICY = OFF ", CommandType.Text);
                ExecuteCommand(conn, @"IF not EXISTS (SELECT * FROM sys.server_principals WHERE name = N'LORLANIXHL7') CREATE LOGIN  LORLANIXHL7 with PASSWORD = '<HL7_LOGIN_PASSWORD>', CHECK_POLICY = OFF, DEFAULT_DATABASE = master  ", CommandType.Text);
                ExecuteCommand(conn, @"EXEC sys.sp_addsrvrolemember @loginame = N'LORLANIXMain', @rolename = N'sysadmin'", CommandType.Text);
                ExecuteCommand(conn, @"EXEC sys.sp_addsrvrolemember @loginame = N'LORLANIXHL7', @rolename = N'sysadmin'", CommandType.Text);

            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail Create User for WinRecs\n\ref" + ex.Message);
            }
            conn.Close();
        }
        #region ---  2005
        /// <summary>
        /// Connects to the named database and rebuilds its users. The old users for two logins are
        /// dropped first, with errors ignored when they are absent, so the grants that follow do
        /// not collide. Then one user gets db_owner, the other db_datareader, and two stored
        /// procedures in that database run with the database name as their argument.
        /// </summary>
        private bool SetUsersPermission()
        {
            bool boolFlag = true;
            SqlConnection conn = new SqlConnection();

            conn.ConnectionString = GetConnectionString(cboServer.Text.Trim(), txtEnvironmentName.Text.Trim());

            try
            {
                conn.Open();

                ExecuteCommand(conn, "exec sp_revokedbaccess N'LORLANIXMain'", CommandType.Text, true);
                ExecuteCommand(conn, "exec sp_revokedbaccess N'WinRecs'", CommandType.Text, true);

                ExecuteCommand(conn, "exec sp_grantdbaccess N'LORLANIXMain', N'LORLANIXMain'", CommandType.Text);
                ExecuteCommand(conn, "exec sp_grantdbaccess N'WinRecs', N'WinRecs'", CommandType.Text);
                ExecuteCommand(conn, @"exec sp_addrolemember N'db_owner', N'LORLANIXMain'", CommandType.Text);
                ExecuteCommand(conn, @"exec sp_addrolemember N'db_datareader', N'winrecs'", CommandType.Text);

                // Doubling single quotes keeps the name a single literal: A'B becomes N'A''B'.
                ExecuteCommand(conn, "exec M_SecurityLorlanix N'" + txtEnvironmentName.Text.Replace("'", "''") + "'", CommandType.Text);
                ExecuteCommand(conn, "exec M_SetViewPermission N'" + txtEnvironmentName.Text.Replace("'", "''") + "'", CommandType.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to set up WinRecs login User permission\n\ref" + ex.Message);
                boolFlag = false;
            }

            // Cleared from the pool as well, so that no session stays in the database.
            conn.Close();
            SqlConnection.ClearPool(conn);
            return boolFlag;
        }

        /// <summary>
        /// Errors are discarded when asked, so such a failed statement does not stop the steps after
        /// it and is not reported; any other error goes to the caller.
        /// </summary>
        private void ExecuteCommand(SqlConnection conn, string script, CommandType t, bool ignoreErrors = false)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = script;
            cmd.CommandType = t;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception) when (ignoreErrors)
            {
            }
        }

        /// <summary>
        /// Create needs only a server name. Detach and Setup User also need a database name, plus a
        /// login and password when integrated security is off. Attach additionally needs a folder.
        /// For example, with a server and name filled in, integrated security on and no folder,
        /// every button is enabled except Attach.
        /// </summary>
        private void SetButtonStatus()
        {
            bool active = true;

            if (cboServer.Text.Trim().Length == 0)
                btnCreate.Enabled = false;
            else
                btnCreate.Enabled = true;

            if (txtEnvironmentName.Text.Trim().Length == 0 || cboServer.Text.Trim().Length == 0)
                active = false;

            if(!chkSecurity.Checked && (txtLogin.Text.Trim().Length == 0 || txtPassword.Text.Trim().Length ==0) )
                active = false;

            if (!active)
            {
                btnAttach.Enabled = false;
                btnDetach.Enabled = false;
                btnUser.Enabled = false;
            }
            else
            {
                btnDetach.Enabled = true;
                btnUser.Enabled = true;

                if (lblDirectory.Text.Trim().Length == 0)
                    btnAttach.Enabled = false;
                else
                    btnAttach.Enabled = true;

            }
        }
        #endregion

    }
}

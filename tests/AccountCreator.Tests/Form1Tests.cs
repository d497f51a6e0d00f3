/*
 * Runs the account-creator window without a user. Each test starts a fresh TdsServer with its
 * SqlEngine on loopback port 1433, builds a Form1, fills its private controls by reflection and
 * clicks its buttons. It then checks both the message boxes the form shows and the logins, users
 * and databases left in the engine. Message boxes are modal, so every action that may show one
 * goes through Messages, whose timer closes them and collects their texts. Every test binds the
 * same port and shares the connection pool, so the assembly attribute turns off parallel runs, and
 * Dispose stops the server and clears the pools before the next test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using StandInSqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccountCreator.Tests
{
    /// <summary>
    /// Drives Form1 as Program opens it, against the stand-in SQL Server on loopback port 1433 where a job
    /// talks to a server, signing in as sa.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        const string SaPassword = "Stand-in-sa-1";
        readonly List<IDisposable> opened = new List<IDisposable>();
        /// <summary>
        /// A new random folder under the temp path for each test instance, so data files from one
        /// test never meet another's; Dispose deletes it with everything in it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Form1Tests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Stops every server and closes every form in the order they were opened; stopping a
            // server also closes the client sockets it accepted.
            opened.ForEach(o => o.Dispose());
            // Pooled connections still point at sockets the stopped server closed; clearing the
            // pools makes the next test's form open new connections to its own server on the same
            // port.
            SqlConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        SqlEngine StartServer(bool sql2000 = false)
        {
            // TextWriter.Null throws the engine's log away, and the sql2000 flag is handed to the
            // engine unchanged for the theory that runs both ways.
            SqlEngine engine = new SqlEngine(SaPassword, sql2000, TextWriter.Null);
            TdsServer server = new TdsServer(engine, 1433);
            server.Start();
            // Registered so that Dispose stops the listener even when an assertion fails partway
            // through.
            opened.Add(server);
            return engine;
        }

        /// <summary>Opens the window; the messages its start shows are handed back.</summary>
        Form1 Open(out List<string> messages)
        {
            Form1 form = new Form1();
            opened.Add(form);
            // Show runs inside Messages because the form's start-up may show a message box, as
            // when no local server answers, and that modal box would otherwise block the test.
            messages = Messages(form.Show);
            return form;
        }

        /// <summary>Opens the window and signs in as sa on the listed server, for the environment given.</summary>
        Form1 SignIn(string environment, string password = SaPassword)
        {
            List<string> messages;
            Form1 form = Open(out messages);
            // Unchecking integrated security enables the login and password boxes, so sa and the
            // password are used as a SQL login.
            Control<CheckBox>(form, "chkSecurity").Checked = false;
            // Picks the first listed server, which is localhost only when a server was started
            // before the form opened; with an empty list this assignment throws.
            Control<ComboBox>(form, "cboServer").SelectedIndex = 0;
            Control<TextBox>(form, "txtLogin").Text = "sa";
            Control<TextBox>(form, "txtPassword").Text = password;
            Control<TextBox>(form, "txtEnvironmentName").Text = environment;
            return form;
        }

        static T Control<T>(Form1 form, string name)
        {
            // Reads the form's private instance field by name; a wrong name makes GetField return
            // null and the call throw a NullReferenceException.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static List<string> Click(Form1 form, string button)
        {
            return Messages(Control<Button>(form, button).PerformClick);
        }

        /// <summary>The file dialog's OK for a chosen file, as the dialog raises it.</summary>
        static List<string> ChooseFile(Form1 form, string fileName)
        {
            OpenFileDialog dialog = Control<OpenFileDialog>(form, "openFileDialog1");
            dialog.FileName = fileName;
            // OnFileOk is protected, so it is called by reflection with a new CancelEventArgs;
            // this raises the dialog's FileOk event for the FileName set above without showing the
            // dialog.
            return Messages(() => typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { new CancelEventArgs() }));
        }

        /// <summary>Runs an action and closes each modal message box it shows, handing back their texts.</summary>
        static List<string> Messages(Action action)
        {
            List<string> texts = new List<string>();
            // A Windows Forms timer ticks on this thread's message loop, so while the action waits
            // inside a modal box's own loop the ticks still run, every 50 ms.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The list is copied before any box closes, since closing changes
                    // Application.OpenForms during the loop; only modal forms are closed, so the
                    // form under test stays open.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        // The text comes from the box's private msgbox_text field, so this works
                        // only where the message box form keeps its text under that name.
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                // An action that shows no box returns before any tick and leaves the list empty;
                // the timer is disposed when the using block ends.
                action();
            }
            return texts;
        }

        /// <summary>Writes the files named; a data file names, for the stand-in, the environment's own procedures.</summary>
        string DataFiles(params string[] names)
        {
            // Called with no names, nothing is written, but the data file's path is still
            // returned, which is enough to set the folder and enable Attach.
            foreach (string name in names)
                File.WriteAllText(Path.Combine(folder, name), "M_SecurityLorlanix\nM_SetViewPermission\n");
            // Always the path of LORLANIX_Data.MDF in the test folder, whatever files were
            // written.
            return Path.Combine(folder, "LORLANIX_Data.MDF");
        }

        [Fact]
        public void StartListsTheLocalServerOrSaysOnlyLocalIsSupported()
        {
            List<string> messages;
            ComboBox servers = Control<ComboBox>(Open(out messages), "cboServer");
            Assert.Equal(new[] { "This tool only supports to attach DB into local SQL Server." }, messages);
            Assert.Empty(servers.Items);
            Assert.True(servers.Enabled);

            // The server starts only after the first form has looked for it, so only the second
            // form finds it.
            StartServer();
            servers = Control<ComboBox>(Open(out messages), "cboServer");
            Assert.Empty(messages);
            Assert.Equal(new object[] { "localhost" }, servers.Items.Cast<object>());
        }

        [Fact]
        public void ChosenDataFileSetsItsFolderOnAFixedDrive()
        {
            List<string> messages;
            Form1 form = Open(out messages);
            Label directory = Control<Label>(form, "lblDirectory");

            Assert.Empty(ChooseFile(form, DataFiles("LORLANIX_Data.MDF")));
            Assert.Equal(folder, directory.Text);

            // A bare file name has no folder part, so the label is cleared and no warning is
            // shown.
            Assert.Empty(ChooseFile(form, "LORLANIX_Data.MDF"));
            Assert.Equal("", directory.Text);

            // A UNC share path counts as a network drive: the form warns and the label stays
            // cleared.
            Assert.Equal(new[] { "The database must be in fixed driver. Not a netword driver." }, ChooseFile(form, @"\\share\Data\LORLANIX_Data.MDF"));
            Assert.Equal("", directory.Text);
        }

        [Fact]
        public void FieldsEnableTheButtons()
        {
            List<string> messages;
            Form1 form = Open(out messages);
            Func<string, bool> enabled = name => Control<Control>(form, name).Enabled;
            CheckBox security = Control<CheckBox>(form, "chkSecurity");

            // With integrated security off, a server, an environment and a login are enough for
            // Create, while the other three buttons also need a password.
            security.Checked = false;
            Assert.True(enabled("txtLogin") && enabled("txtPassword"));
            Control<ComboBox>(form, "cboServer").Text = "localhost";
            Control<TextBox>(form, "txtEnvironmentName").Text = "Env";
            Control<TextBox>(form, "txtLogin").Text = "sa";
            Assert.True(enabled("btnCreate"));
            Assert.False(enabled("btnUser") || enabled("btnDetach") || enabled("btnAttach"));

            Control<TextBox>(form, "txtPassword").Text = "x";
            Assert.True(enabled("btnUser") && enabled("btnDetach"));
            Assert.False(enabled("btnAttach"));

            // Attach further needs a chosen data file; the file need not exist, as DataFiles()
            // writes nothing.
            ChooseFile(form, DataFiles());
            Assert.True(enabled("btnAttach"));

            // A blank password no longer matters once integrated security is on, which disables
            // the login fields and leaves the three buttons enabled.
            Control<TextBox>(form, "txtPassword").Text = " ";
            security.Checked = true;
            Assert.False(enabled("txtLogin") || enabled("txtPassword"));
            Assert.True(enabled("btnUser") && enabled("btnDetach") && enabled("btnAttach"));

            // An environment name of only whitespace counts as empty and disables every button
            // that works on the environment.
            Control<TextBox>(form, "txtEnvironmentName").Text = " ";
            Assert.False(enabled("btnUser") || enabled("btnDetach") || enabled("btnAttach"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateUserMakesTheThreeLogins(bool sql2000)
        {
            SqlEngine engine = StartServer(sql2000);
            Form1 form = SignIn("");

            Assert.Equal(new[] { "Finish Create User" }, Click(form, "btnCreate"));
            // Names are compared ignoring case and in the engine's order, with sa already there;
            // WinRecs is the one created login left out of sysadmin.
            Assert.Equal(new[] { "sa", "LORLANIXMain", "WinRecs", "LORLANIXHL7" }, engine.Logins.Values.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "sa", "LORLANIXMain", "LORLANIXHL7" }, engine.Logins.Values.Where(l => l.ServerRoles.Contains("sysadmin")).Select(l => l.Name));
        }

        [Fact]
        public void SetupUserMapsTheLoginsIntoTheEnvironmentsDatabase()
        {
            SqlEngine engine = StartServer();
            // The database exists but has no procedures yet, so the first Setup User fails when it
            // calls M_SecurityLorlanix.
            engine.Databases["Env"] = new Database { Name = "Env" };

            Assert.StartsWith("Fail to set up WinRecs login User permission\n\refCould not find stored procedure 'M_SecurityLorlanix'.", Assert.Single(Click(SignIn("Env"), "btnUser")));
            engine.Databases["Env"].Procedures.UnionWith(new[] { "M_SecurityLorlanix", "M_SetViewPermission" });
            // Each attempt uses a new form signed in again; once the procedures are added, the
            // same click succeeds.
            Assert.Equal(new[] { "Finish Setup User" }, Click(SignIn("Env"), "btnUser"));
            Dictionary<string, DatabaseUser> users = engine.Databases["Env"].Users;
            // Only two of the three created logins become users of the database; LORLANIXHL7 gets
            // none.
            Assert.Equal(new[] { "LORLANIXMain", "WinRecs" }, users.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "db_owner" }, users["LORLANIXMain"].Roles);
            Assert.Equal(new[] { "db_datareader" }, users["WinRecs"].Roles);

            // A database that does not exist fails at sign-in, because the login asks for it, and
            // the failure text carries the server's message.
            string failure = Assert.Single(Click(SignIn("Missing"), "btnUser"));
            Assert.StartsWith("Fail to set up WinRecs login User permission", failure);
            Assert.Contains("Cannot open database \"Missing\" requested by the login.", failure);
        }

        [Fact]
        public void AttachMakesTheFilesTheEnvironmentsDatabaseAndSetsUpItsUsers()
        {
            SqlEngine engine = StartServer();
            Form1 form = SignIn("Env");
            // Only the data file exists at first, so the server cannot find the log file that
            // belongs next to it.
            ChooseFile(form, DataFiles("LORLANIX_Data.MDF"));

            // Mono's SqlException repeats its one error's text in its message.
            string failure = Assert.Single(Click(form, "btnAttach"));
            Assert.StartsWith("Fail to attach database: Env\n\rUnable to open the physical file \"" + folder + "\\LORLANIX_Log.LDF\". Operating system error 2: \"2(The system cannot find the file specified.)\".", failure);
            // A failed attach leaves no database behind.
            Assert.False(engine.Databases.ContainsKey("Env"));

            DataFiles("LORLANIX_Log.LDF");
            // A successful attach goes straight on to set up users, so one click shows two
            // messages.
            Assert.Equal(new[] { "Attach database is successful. Click OK button to set up user.", "Finish Setup User" }, Click(form, "btnAttach"));
            // The database keeps both file paths as the form sends them, each joined to the test
            // folder with a backslash.
            Assert.Equal(new[] { folder + "\\LORLANIX_Data.MDF", folder + "\\LORLANIX_Log.LDF" }, engine.Databases["Env"].Files);
            Assert.Equal(new[] { "LORLANIXMain", "WinRecs" }, engine.Databases["Env"].Users.Keys);
        }

        [Fact]
        public void DetachDropsTheEnvironmentsDatabase()
        {
            SqlEngine engine = StartServer();
            engine.Databases["Env"] = new Database { Name = "Env" };

            // The environment is typed in lower case, yet the database named Env is still dropped.
            Assert.Equal(new[] { "Detach database is successful." }, Click(SignIn("env"), "btnDetach"));
            Assert.False(engine.Databases.ContainsKey("Env"));

            // Detaching again fails, since the first detach already removed the database.
            Assert.StartsWith("Fail to detach database: Env\n\rThe database 'Env' does not exist. Supply a valid database name.", Assert.Single(Click(SignIn("Env"), "btnDetach")));
        }

        [Fact]
        public void FailedConnectionIsShownInTheExceptionMessageBox()
        {
            SqlEngine engine = StartServer();
            engine.Databases["Env"] = new Database { Name = "Env" };

            // A wrong sa password fails at sign-in: the form first shows the exception box and
            // then its own detach failure, and the database stays.
            List<string> messages = Click(SignIn("Env", "wrong"), "btnDetach");
            Assert.Equal(2, messages.Count);
            Assert.Contains("Login failed for user 'sa'.", messages[0]);
            Assert.StartsWith("Fail to detach database: Env\n\rLogin failed for user 'sa'.", messages[1]);
            Assert.True(engine.Databases.ContainsKey("Env"));
        }
    }
}

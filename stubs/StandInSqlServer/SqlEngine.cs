// Part of the stand-in SQL Server (see Program.cs): the logins, databases, users and roles it keeps in memory,
// and the little T-SQL that this program sends, done on them as SQL Server would. A database's own procedures
// are only names, taken from the lines of its data file at attach; calling one does nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandInSqlServer
{
    public class Session
    {
        public int Spid;
        public string Login;
        public string Database;
        public string InitialDatabase;
    }

    public class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public string Procedure;

        public SqlError(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Class = severity;
        }
    }

    public class Login
    {
        public string Name;
        public string Password;
        public string DefaultDatabase = "master";
        public readonly HashSet<string> ServerRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public class DatabaseUser
    {
        public string Name;
        public string Login;
        public readonly HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public class Database
    {
        public string Name;
        public List<string> Files = new List<string>();
        public readonly HashSet<string> Procedures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, DatabaseUser> Users = new Dictionary<string, DatabaseUser>(StringComparer.OrdinalIgnoreCase);
    }

    public class SqlEngine
    {
        static readonly string[] ServerRoles = { "sysadmin", "securityadmin", "serveradmin", "setupadmin", "processadmin", "diskadmin", "dbcreator", "bulkadmin" };
        static readonly string[] DatabaseRoles = { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };
        // name → (advanced, configured value, running value)
        readonly Dictionary<string, int[]> options = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "show advanced options", new[] { 0, 0, 0 } },
            { "remote access", new[] { 0, 1, 1 } },
            { "Ole Automation Procedures", new[] { 1, 0, 0 } },
        };
        readonly Dictionary<string, Tuple<string[], Action<Session, Dictionary<string, string>>>> procedures;
        readonly TextWriter log;
        readonly bool sql2000;

        public readonly Dictionary<string, Login> Logins = new Dictionary<string, Login>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine(string saPassword, bool sql2000, TextWriter log)
        {
            this.sql2000 = sql2000;
            this.log = TextWriter.Synchronized(log);
            Logins["sa"] = new Login { Name = "sa", Password = saPassword };
            Logins["sa"].ServerRoles.Add("sysadmin");
            Databases["master"] = new Database { Name = "master" };
            procedures = new Dictionary<string, Tuple<string[], Action<Session, Dictionary<string, string>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "sp_configure", Procedure(Configure, "configname", "configvalue") },
                { "sp_addlogin", Procedure(AddLogin, "loginame", "passwd", "defdb") },
                { "sp_addsrvrolemember", Procedure(AddServerRoleMember, "loginame", "rolename") },
                { "sp_grantdbaccess", Procedure(GrantDbAccess, "loginame", "name_in_db") },
                { "sp_revokedbaccess", Procedure(RevokeDbAccess, "name_in_db") },
                { "sp_addrolemember", Procedure(AddRoleMember, "rolename", "membername") },
                { "sp_attach_db", Procedure(AttachDb, new[] { "dbname" }.Concat(Enumerable.Range(1, 16).Select(i => "filename" + i)).ToArray()) },
                { "sp_detach_db", Procedure(DetachDb, "dbname", "skipchecks", "keepfulltextindexfile") },
            };
        }

        public void Log(Session session, string text)
        {
            log.WriteLine("spid " + session.Spid + ": " + text);
        }

        /// <summary>
        /// Checks a LOGIN7's credentials and database; returns the database the session starts in.
        /// </summary>
        public string SignIn(Session session, bool integrated, string user, string password, string database)
        {
            lock (this)
            {
                Log(session, "login " + (integrated ? "(Windows sign-in)" : "'" + user + "'") + (database.Length > 0 ? " to " + database : ""));
                Login login;
                SqlError error = null;
                // Windows sign-in is refused for every session here, whereas SQL Server accepts it
                // for a Windows account it trusts.
                if (integrated)
                    error = new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.", 14);
                else if (!Logins.TryGetValue(user, out login) || login.Password != password)
                    error = new SqlError(18456, "Login failed for user '" + user + "'.", 14);
                else if (!Databases.ContainsKey(database.Length > 0 ? database : login.DefaultDatabase))
                    error = new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
                else
                    return Databases[database.Length > 0 ? database : login.DefaultDatabase].Name;
                Log(session, "error " + error.Number + ": " + error.Message);
                throw error;
            }
        }

        public void ExecuteBatch(Session session, string sql, TdsWriter response)
        {
            Log(session, "batch: " + sql.Trim());
            List<Action> statements;
            try
            {
                statements = new Parser(this, session, sql, response).ParseBatch();
            }
            catch (SqlError e)
            {
                Fail(session, e, response, 0xFD, 0);
                return;
            }
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (ushort)(i + 1 < statements.Count ? 1 : 0);
                try
                {
                    lock (this)
                        statements[i]();
                    response.Done(0xFD, more, 0);
                }
                catch (SqlError e)
                {
                    Fail(session, e, response, 0xFD, more);
                }
            }
            if (statements.Count == 0)
                response.Done(0xFD, 0, 0);
        }

        public void ExecuteRpc(Session session, string procedure, List<KeyValuePair<string, string>> args, TdsWriter response)
        {
            Log(session, "rpc: " + procedure + " " + string.Join(", ", args.Select(a => a.Key + " = " + (a.Value == null ? "NULL" : "N'" + a.Value + "'"))));
            try
            {
                lock (this)
                    Call(session, procedure, args);
                response.ReturnStatus(0);
                response.Done(0xFE, 0, 0);
            }
            catch (SqlError e)
            {
                response.ReturnStatus(1);
                Fail(session, e, response, 0xFE, 0);
            }
        }

        void Fail(Session session, SqlError e, TdsWriter response, byte doneToken, ushort more)
        {
            Log(session, "error " + e.Number + ": " + e.Message);
            response.Error(e);
            response.Done(doneToken, (ushort)(more | 0x02), 0);
        }

        public string Version
        {
            get
            {
                return sql2000
                    ? "Microsoft SQL Server  2000 - 8.00.2039 (Intel X86) \n\tStand-in SQL Server for this program's runs\n"
                    : "Microsoft SQL Server 2005 - 9.00.5000.00 (Intel X86) \n\tStand-in SQL Server for this program's runs\n";
            }
        }

        /// <summary>
        /// The login catalog that IF [NOT] EXISTS reads: sys.server_principals from SQL Server 2005 on,
        /// dbo.sysxlogins on SQL Server 2000.
        /// </summary>
        public bool LoginExists(string table, string column, string name)
        {
            string view = table.ToLowerInvariant().Replace("dbo.", "");
            if (view != (sql2000 ? "sysxlogins" : "sys.server_principals"))
                throw new SqlError(208, "Invalid object name '" + table + "'.");
            if (!column.Equals("name", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(207, "Invalid column name '" + column + "'.");
            return Logins.ContainsKey(name);
        }

        public void CreateLogin(Session session, string name, Dictionary<string, string> options)
        {
            if (Logins.ContainsKey(name))
                throw new SqlError(15025, "The server principal '" + name + "' already exists.");
            string database;
            // Options other than PASSWORD and DEFAULT_DATABASE are kept by the parser but have no
            // effect here, though SQL Server acts on ones such as CHECK_POLICY.
            Logins[name] = new Login { Name = name, Password = options["PASSWORD"], DefaultDatabase = options.TryGetValue("DEFAULT_DATABASE", out database) ? database : "master" };
            Log(session, "login '" + name + "' created, default database " + Logins[name].DefaultDatabase);
        }

        public void Reconfigure(Session session)
        {
            foreach (KeyValuePair<string, int[]> option in options)
                option.Value[2] = option.Value[1];
            Log(session, "RECONFIGURE: " + string.Join(", ", options.Select(o => "'" + o.Key + "' = " + o.Value[2])));
        }

        /// <summary>
        /// No permission is checked here, so any signed-in login may run every procedure and
        /// statement; SQL Server requires server or database permissions for these.
        /// </summary>
        public void Call(Session session, string name, List<KeyValuePair<string, string>> args)
        {
            string bare = name.Substring(name.LastIndexOf('.') + 1);
            Tuple<string[], Action<Session, Dictionary<string, string>>> procedure;
            // SQL Server 2000 has no sys schema.
            if (sql2000 && name.StartsWith("sys.", StringComparison.OrdinalIgnoreCase) || !procedures.TryGetValue(bare, out procedure))
            {
                Database db;
                // Only an unqualified name finds a database's own procedure here, so a
                // schema-qualified call such as dbo.name gives error 2812, where SQL Server would
                // resolve it.
                if (name != bare || !Databases.TryGetValue(session.Database, out db) || !db.Procedures.Contains(name))
                    throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
                Log(session, "procedure '" + name + "' of database '" + db.Name + "' run, doing nothing");
                return;
            }
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Count; i++)
            {
                string parameter = args[i].Key.Length > 0 ? args[i].Key.TrimStart('@') : i < procedure.Item1.Length ? procedure.Item1[i] : null;
                if (parameter == null)
                    throw new SqlError(8144, "Procedure or function " + bare + " has too many arguments specified.");
                if (!procedure.Item1.Contains(parameter, StringComparer.OrdinalIgnoreCase))
                    throw new SqlError(8145, "@" + parameter + " is not a parameter for procedure " + bare + ".");
                values[parameter] = args[i].Value;
            }
            // Every procedure here needs its first parameter, while SQL Server's sp_configure may
            // be called without @configname to list all options.
            if (!values.ContainsKey(procedure.Item1[0]))
                throw new SqlError(201, "Procedure or function '" + bare + "' expects parameter '@" + procedure.Item1[0] + "', which was not supplied.");
            try
            {
                procedure.Item2(session, values);
            }
            catch (SqlError e)
            {
                e.Procedure = bare;
                throw;
            }
        }

        static Tuple<string[], Action<Session, Dictionary<string, string>>> Procedure(Action<Session, Dictionary<string, string>> body, params string[] parameters)
        {
            return Tuple.Create(parameters, body);
        }

        static string Arg(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        void Configure(Session session, Dictionary<string, string> values)
        {
            int[] option;
            string name = values["configname"];
            if (!options.TryGetValue(name, out option) || option[0] == 1 && options["show advanced options"][2] == 0)
                throw new SqlError(15123, "The configuration option '" + name + "' does not exist, or it may be an advanced option.");
            string value = Arg(values, "configvalue");
            // With no value, SQL Server's sp_configure returns the option's settings as a result
            // set, but here nothing is sent back.
            if (value != null)
            {
                Log(session, "Configuration option '" + name + "' changed from " + option[1] + " to " + value + ". Run the RECONFIGURE statement to install.");
                option[1] = int.Parse(value);
            }
        }

        void AddLogin(Session session, Dictionary<string, string> values)
        {
            string database = Arg(values, "defdb") ?? "master";
            if (!Databases.ContainsKey(database))
                throw new SqlError(15010, "The database '" + database + "' does not exist. Supply a valid database name. To see available databases, use sys.databases.");
            CreateLogin(session, values["loginame"], new Dictionary<string, string> { { "PASSWORD", Arg(values, "passwd") ?? "" }, { "DEFAULT_DATABASE", database } });
        }

        void AddServerRoleMember(Session session, Dictionary<string, string> values)
        {
            string role = Arg(values, "rolename") ?? "";
            if (!ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(15402, "'" + role + "' is not a fixed server role.");
            Login login = FindLogin(values["loginame"]);
            login.ServerRoles.Add(role.ToLowerInvariant());
            Log(session, "login '" + login.Name + "' added to server role '" + role + "'");
        }

        void GrantDbAccess(Session session, Dictionary<string, string> values)
        {
            Database db = CurrentDatabase(session);
            Login login = FindLogin(values["loginame"]);
            string name = Arg(values, "name_in_db") ?? login.Name;
            if (db.Users.ContainsKey(name))
                throw new SqlError(15023, "User, group, or role '" + name + "' already exists in the current database.");
            if (db.Users.Values.Any(u => u.Login.Equals(login.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(15063, "The login already has an account under a different user name.");
            db.Users[name] = new DatabaseUser { Name = name, Login = login.Name };
            Log(session, "user '" + name + "' created in database '" + db.Name + "' for login '" + login.Name + "'");
        }

        void RevokeDbAccess(Session session, Dictionary<string, string> values)
        {
            Database db = CurrentDatabase(session);
            string name = values["name_in_db"];
            if (!db.Users.Remove(name))
                throw new SqlError(15008, "User '" + name + "' does not exist in the current database.");
            Log(session, "user '" + name + "' dropped from database '" + db.Name + "'");
        }

        void AddRoleMember(Session session, Dictionary<string, string> values)
        {
            Database db = CurrentDatabase(session);
            string role = values["rolename"], member = Arg(values, "membername") ?? "";
            DatabaseUser user;
            if (!DatabaseRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(15014, "The role '" + role + "' does not exist in the current database.");
            if (!db.Users.TryGetValue(member, out user))
                throw new SqlError(15410, "User or role '" + member + "' does not exist in this database.");
            user.Roles.Add(role.ToLowerInvariant());
            Log(session, "user '" + user.Name + "' added to role '" + role + "' in database '" + db.Name + "'");
        }

        void AttachDb(Session session, Dictionary<string, string> values)
        {
            string name = values["dbname"];
            if (Databases.ContainsKey(name))
                throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
            List<string> files = values.Where(v => v.Key.StartsWith("filename", StringComparison.OrdinalIgnoreCase) && v.Value != null).Select(v => v.Value).ToList();
            foreach (string file in files)
                if (!File.Exists(file.Replace('\\', Path.DirectorySeparatorChar)))
                    throw new SqlError(5120, "Unable to open the physical file \"" + file + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
            Databases[name] = new Database { Name = name, Files = files };
            Databases[name].Procedures.UnionWith(files.Take(1).SelectMany(f => File.ReadAllLines(f.Replace('\\', Path.DirectorySeparatorChar))));
            Log(session, "database '" + name + "' attached from " + string.Join(", ", files));
        }

        void DetachDb(Session session, Dictionary<string, string> values)
        {
            // @skipchecks is ignored here, so no statistics are updated, and a database that a
            // session is using is still detached, where SQL Server refuses with error 3703.
            string name = values["dbname"];
            if (name.Equals("master", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(7940, "System databases master, model, msdb, and tempdb cannot be detached.");
            if (!Databases.Remove(name))
                throw new SqlError(15010, "The database '" + name + "' does not exist. Supply a valid database name. To see available databases, use sys.databases.");
            Log(session, "database '" + name + "' detached, with its users");
        }

        Database CurrentDatabase(Session session)
        {
            Database db;
            if (!Databases.TryGetValue(session.Database, out db))
                throw new SqlError(911, "Database '" + session.Database + "' does not exist. Make sure that the name is entered correctly.");
            return db;
        }

        Login FindLogin(string name)
        {
            Login login;
            if (name == null || !Logins.TryGetValue(name, out login))
                throw new SqlError(15007, "'" + name + "' is not a valid login or you do not have permission.");
            return login;
        }
    }
}

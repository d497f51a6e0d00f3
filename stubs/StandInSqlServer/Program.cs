// Stand-in for SQL Server: a plain server that speaks TDS on loopback and keeps logins, databases, users
// and roles in memory, so that this program's jobs can run where no SQL Server can be had.
// Usage: StandInSqlServer.exe --sa-password <password> [--port 1433] [--sql2000]
using System;
using System.Threading;

namespace StandInSqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 1433;
            string saPassword = null;
            bool sql2000 = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i]);
                else if (args[i] == "--sa-password" && i + 1 < args.Length)
                    saPassword = args[++i];
                else if (args[i] == "--sql2000")
                    sql2000 = true;
                else
                {
                    saPassword = null;
                    break;
                }
            }
            if (string.IsNullOrEmpty(saPassword))
            {
                Console.Error.WriteLine("usage: StandInSqlServer.exe --sa-password <password> [--port 1433] [--sql2000]");
                return 2;
            }

            TdsServer server = new TdsServer(new SqlEngine(saPassword, sql2000, Console.Out), port);
            server.Start();
            Console.WriteLine("stand-in SQL Server listening on 127.0.0.1:" + port + (sql2000 ? " (SQL Server 2000 banner)" : ""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

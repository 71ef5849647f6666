// Stand-in for Microsoft SQL Server (see TdsServer.cs): the command that starts it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        /// <summary>
        /// SqlServer.exe [--port 1433] [--user sa] [--password text] DB1 DB2 ...
        /// </summary>
        static void Main(string[] args)
        {
            int port = 1433;
            // Only this one login is accepted, unlike SQL Server, which can hold many.
            string user = "sa";
            string password = string.Empty;
            List<string> databases = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[++i]);
                        break;
                    case "--user":
                        user = args[++i];
                        break;
                    case "--password":
                        password = args[++i];
                        break;
                    default:
                        databases.Add(args[i]);
                        break;
                }
            }
            TdsServer server = new TdsServer(user, password, databases);
            server.Start(port, true);
            Console.WriteLine("SQL Server stand-in ready on 127.0.0.1:" + server.Port + " (UDP 1434), databases: master " + string.Join(" ", databases));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Stand-in for SQL Server, which these machines cannot run; it is not SQL Server. A small console
// program that listens on 127.0.0.1 at the port given on its command line, accepts any login and
// answers only the parameterized query that System.Data.SqlClient sends for
// Database.LoadProjectsAsync, running it on SQLite loaded from the SQL script given on the command
// line.
using System;
using System.Threading;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Stubs
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/SqlServer -- <port> <script.sql>");
                Environment.Exit(2);
            }

            var server = new TdsServer(args[1]);
            var port = server.Start(int.Parse(args[0]));
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port} with {args[1]}");

            Thread.Sleep(Timeout.Infinite);
        }
    }
}

using BrataBex.TimeCard10.ProjectNotificationWorker.Stubs;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share Program.BasePath and the files under it, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    /// <summary>
    /// Points Program.BasePath at one temporary folder for the whole run, since Configuration keeps
    /// the path it first sees, with template.txt in it and the log written there.
    /// </summary>
    internal static class TestSetup
    {
        static TestSetup()
        {
            Program.BasePath = Path.Combine(Path.GetTempPath(), "ProjectNotificationWorker.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Program.BasePath);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "template.txt"), Path.Combine(Program.BasePath, "template.txt"));
            Logging.Initialize(Program.BasePath);
        }

        /// <summary>
        /// Removes the files that earlier tests left and returns the base path.
        /// </summary>
        internal static string Reset()
        {
            File.Delete(Path.Combine(Program.BasePath, "config.json"));
            File.Delete(Path.Combine(Program.BasePath, "last_mailings.json"));
            var testMails = Path.Combine(Program.BasePath, "TestMails");
            if (Directory.Exists(testMails))
            {
                Directory.Delete(testMails, true);
            }
            return Program.BasePath;
        }

        /// <summary>
        /// Starts the SQL Server stand-in with stubs/timecard.sql on a free port.
        /// </summary>
        internal static TdsServer StartDatabase(out string connectionString)
        {
            var server = new TdsServer(Path.Combine(AppContext.BaseDirectory, "timecard.sql"));
            connectionString = $"Data Source=127.0.0.1,{server.Start(0)};User ID=sa;Password=x";
            return server;
        }

        /// <summary>
        /// A configuration in TestMode for the sample's free fields, with two receivers.
        /// </summary>
        internal static Configuration Sample(string connectionString)
        {
            var configuration = new Configuration
            {
                TestMode = true,
                DBConnectionString = connectionString,
                ProjectHoursFieldId = 1,
                TresholdFieldId = 2
            };
            configuration.EmailSettings.Sender = "worker@example.com";
            configuration.EmailSettings.Receivers.AddRange(new[] { "lead@example.com", "office@example.com" });
            configuration.EmailSettings.Subject = "%project_name% reached %used_hours% hours";
            return configuration;
        }

        /// <summary>
        /// A local port that nothing listens on.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static string ReadLog()
        {
            return string.Concat(Directory.GetFiles(Path.Combine(Program.BasePath, "Logs")).Select(file =>
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }));
        }
    }
}

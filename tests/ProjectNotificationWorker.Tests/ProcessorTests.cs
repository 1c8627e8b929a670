using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class ProcessorTests
    {
        [Fact]
        public async Task TestModeMailsProjectsOverWarningLevelOncePerDelay()
        {
            var basePath = TestSetup.Reset();
            var testMails = Path.Combine(basePath, "TestMails");
            using (TestSetup.StartDatabase(out var connectionString))
            {
                var configuration = TestSetup.Sample(connectionString);

                await new Processor(configuration).RunAsync(CancellationToken.None);

                var text = File.ReadAllText(Directory.GetFiles(testMails).Single());
                // A single subject means only project 1 of the three loaded projects was mailed.
                Assert.Single(Regex.Matches(text, "Subject: "));
                Assert.Contains("Subject: Website relaunch reached 35 hours", text);
                Assert.Contains("Project Website relaunch (Id 1)", text);
                Assert.Equal(new[] { 1 }, ReadLastMailings(basePath).Keys);

                // Deleting TestMails shows whether the second run writes anything; within the
                // delay it must not.
                Directory.Delete(testMails, true);
                await new Processor(configuration).RunAsync(CancellationToken.None);
                Assert.False(Directory.Exists(testMails));

                // With no delay, the time recorded by the first run no longer holds project 1
                // back, so a new file appears.
                configuration.DelayHoursBetweenNotifications = 0;
                await new Processor(configuration).RunAsync(CancellationToken.None);
                Assert.Single(Directory.GetFiles(testMails));
            }
        }

        [Fact]
        public async Task LiveModeSendsOneMailPerProjectToEveryReceiver()
        {
            TestSetup.Reset();
            using (TestSetup.StartDatabase(out var connectionString))
            using (var smtpServer = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build())
            {
                var configuration = Live(connectionString, smtpServer.Configuration.Port);

                await new Processor(configuration).RunAsync(CancellationToken.None);

                // Both receivers share one message's To list rather than each getting a mail of
                // their own.
                var mail = Assert.Single(smtpServer.ReceivedEmail);
                Assert.Equal("worker@example.com", mail.FromAddress.Address);
                Assert.Equal(new[] { "lead@example.com", "office@example.com" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Equal("Website relaunch reached 35 hours", mail.Subject);
                Assert.Contains("Project Website relaunch (Id 1) has reached its warning level.", mail.MessageParts[0].BodyData);
                Assert.Contains("Used hours: 35", mail.MessageParts[0].BodyData);
            }
        }

        [Fact]
        public async Task LiveModeLogsMissingMailServerAndGoesOn()
        {
            var basePath = TestSetup.Reset();
            // FreePort's port has been released again, so nothing accepts the SMTP connection; the
            // run must log the failure and still finish.
            var port = TestSetup.FreePort();
            using (TestSetup.StartDatabase(out var connectionString))
            {
                await new Processor(Live(connectionString, port)).RunAsync(CancellationToken.None);
            }

            Assert.Contains("Error sending email", TestSetup.ReadLog());
            // last_mailings.json is still written but lists no project, since the mail never went
            // out.
            Assert.Empty(ReadLastMailings(basePath));
        }

        private static Configuration Live(string connectionString, int port)
        {
            var configuration = TestSetup.Sample(connectionString);
            configuration.TestMode = false;
            configuration.EmailSettings.ServerName = "127.0.0.1";
            configuration.EmailSettings.Port = port;
            configuration.EmailSettings.UseSSL = false;
            return configuration;
        }

        /// <summary>
        /// Maps each mailed project id to the time of its last mail.
        /// </summary>
        private static Dictionary<int, DateTime> ReadLastMailings(string basePath)
        {
            return JsonConvert.DeserializeObject<Dictionary<int, DateTime>>(File.ReadAllText(Path.Combine(basePath, "last_mailings.json")));
        }
    }
}

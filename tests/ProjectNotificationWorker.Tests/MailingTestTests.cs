/*
 * Sends one project through MailingTest and checks the single mails_*.txt file it writes under
 * TestMails: sender, both recipients, a subject with every placeholder filled, and the body lines.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class MailingTestTests
    {
        [Fact]
        public async Task MailLandsInTestMailsFileWithPlaceholdersFilled()
        {
            var basePath = TestSetup.Reset();
            var configuration = TestSetup.Sample(string.Empty);
            configuration.EmailSettings.Subject = "%project_name% (%project_id%): %used_hours% of %project_hours% hours, warning at %treshold%";
            // Net time is 129600 - 3600 = 126000 seconds, which is the 35 used hours expected in
            // the subject and body; 80 is the percentage itself, not hours.
            var project = new ProjectInfo { ProjectId = 7, ProjectName = "Alpha", ProjectHours = 40, Treshold = 80, DurationSeconds = 129600, BreakInSeconds = 3600 };

            using (var mailer = new MailingTest(configuration))
            {
                await mailer.SendMailsAsync(project);
            }

            var text = File.ReadAllText(Directory.GetFiles(Path.Combine(basePath, "TestMails"), "mails_*.txt").Single());
            Assert.Contains("Sender: worker@example.com", text);
            Assert.Contains("Recipients: lead@example.com, office@example.com", text);
            Assert.Contains("Subject: Alpha (7): 35 of 40 hours, warning at 80", text);
            Assert.Contains("Project Alpha (Id 7) has reached its warning level.", text);
            Assert.Contains("Project hours: 40", text);
            Assert.Contains("Warning level: 80 %", text);
            Assert.Contains("Used hours: 35", text);
        }
    }
}

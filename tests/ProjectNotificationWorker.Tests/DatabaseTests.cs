using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task LoadsProjectsHavingBothFreeFieldsWithSummedTime()
        {
            TestSetup.Reset();
            using (TestSetup.StartDatabase(out var connectionString))
            {
                // Each row is printed as id, name, project hours, warning percentage, duration
                // seconds and break seconds. Project 1's 133200 - 7200 = 126000 seconds are the 35
                // used hours that the processor tests expect.
                var projects = await new Database(TestSetup.Sample(connectionString)).LoadProjectsAsync(CancellationToken.None);

                // Project 4's hours do not parse and project 5 lacks the warning percentage.
                Assert.Equal(new[]
                {
                    "1 Website relaunch 40 80 133200 7200",
                    "2 Office move 100 90 39600 3600",
                    "3 Archive scan 20 75 0 0"
                }, projects.OrderBy(p => p.ProjectId).Select(p => $"{p.ProjectId} {p.ProjectName} {p.ProjectHours} {p.Treshold} {p.DurationSeconds} {p.BreakInSeconds}"));
            }
        }

        [Fact]
        public async Task ReturnsEmptyListWhenNothingListens()
        {
            TestSetup.Reset();
            var port = TestSetup.FreePort();

            // Connect Timeout=5 limits how long SqlClient keeps trying the closed port before the
            // error is logged.
            var projects = await new Database(TestSetup.Sample($"Data Source=127.0.0.1,{port};User ID=sa;Password=x;Connect Timeout=5")).LoadProjectsAsync(CancellationToken.None);

            Assert.Empty(projects);
            Assert.Contains("Error connecting to the database", TestSetup.ReadLog());
        }
    }
}

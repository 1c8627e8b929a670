/*
 * Checks that LastMailings answers DateTime.MinValue for a project never mailed. A time given to
 * Update and saved with SaveToDisk is read back by a new instance, so the value comes from disk,
 * not memory.
 */
using System;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class LastMailingsTests
    {
        [Fact]
        public void SavedTimeIsReadBackAndMissingMeansNeverMailed()
        {
            TestSetup.Reset();
            var mailedAt = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

            var lastMailings = new LastMailings();
            Assert.Equal(DateTime.MinValue, lastMailings.GetLastMailing(7));
            lastMailings.Update(7, mailedAt);
            lastMailings.SaveToDisk();

            var reread = new LastMailings();
            Assert.Equal(mailedAt, reread.GetLastMailing(7));
            Assert.Equal(DateTime.MinValue, reread.GetLastMailing(8));
        }
    }
}

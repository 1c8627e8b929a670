/*
 * Checks two values that ProjectInfo derives. TresholdHours is the rounded percentage of
 * ProjectHours, and UsedHours is duration minus break seconds, rounded to whole hours.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using Xunit;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Tests
{
    public class ProjectInfoTests
    {
        /// <summary>
        /// 10 hours at 25 % is 2.5 and expects 2; a negative percentage gives 0 rather than -4.
        /// </summary>
        [Theory]
        [InlineData(40, 80, 32)]
        [InlineData(10, 25, 2)]
        [InlineData(0, 80, 0)]
        [InlineData(40, -10, 0)]
        public void TresholdHoursIsRoundedPercentOfProjectHours(int projectHours, int treshold, int expected)
        {
            var project = new ProjectInfo { ProjectHours = projectHours, Treshold = treshold };

            Assert.Equal(expected, project.TresholdHours);
        }

        /// <summary>
        /// 16200 - 7200 = 9000 seconds is 2.5 hours and expects 2; a break longer than the duration
        /// gives -2, not 0.
        /// </summary>
        [Theory]
        [InlineData(16200, 7200, 2)]
        [InlineData(0, 0, 0)]
        [InlineData(1800, 9000, -2)]
        public void UsedHoursAreNetSecondsRoundedToWholeHours(int durationSeconds, int breakSeconds, int expected)
        {
            var project = new ProjectInfo { DurationSeconds = durationSeconds, BreakInSeconds = breakSeconds };

            Assert.Equal(expected, project.UsedHours);
        }
    }
}

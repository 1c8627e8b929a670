/*
 * Holds one project's planned hours, treshold percentage and summed seconds, and derives whole
 * hours from them.
 */
using System;

namespace BrataBex.TimeCard10.ProjectNotificationWorker.Models
{
    internal class ProjectInfo
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public decimal ProjectHours { get; set; }
        public decimal Treshold { get; set; }

        public decimal BreakInSeconds { get; set; }
        public decimal DurationSeconds { get; set; }

        /// <summary>
        /// The treshold is a percent of the project hours, rounded: 120 hours at 80 gives 96, and a
        /// non-positive input gives 0.
        /// </summary>
        public int TresholdHours => Treshold <= decimal.Zero || ProjectHours <= decimal.Zero ? 0 : (int)Math.Round((ProjectHours / 100m) * Treshold);

        /// <summary>
        /// Net seconds become whole hours, so 361800 minus 1800 gives 360000, or 100. Decimal
        /// rounding goes to even, so 2.5 becomes 2.
        /// </summary>
        public int UsedHours => (int)Math.Round((DurationSeconds - BreakInSeconds) / 60m / 60m);
    }
}

using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    /// <summary>
    /// Source of project hour data; returns a list even when the query fails.
    /// </summary>
    internal interface IDatabase
    {
        /// <summary>
        /// Returns all projects that have project hours and treshold values, and it also sums up all overall time and break time
        /// Note: it does not filter by projects that exceed their threshold
        /// </summary>
        Task<List<ProjectInfo>> LoadProjectsAsync(CancellationToken cancellationToken);
    }
}

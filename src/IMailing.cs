using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    /// <summary>
    /// Disposing ends the run and releases the SMTP client or test file.
    /// </summary>
    internal interface IMailing : System.IDisposable
    {
        /// <summary>
        /// Returns false when the mail could not be sent, so the project is not recorded as mailed.
        /// </summary>
        Task<bool> SendMailsAsync(ProjectInfo projectInfo);
    }
}

/*
 * Runs one notification pass. It loads all projects, keeps those whose used hours reached their
 * treshold hours, and mails each one unless it was mailed within the configured delay. The
 * constructor builds the database, the mailer chosen by TestMode, and the stored last-mailing
 * times. RunAsync records each successful send, saves the times and disposes the mailer when it
 * finishes.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class Processor
    {
        private readonly IDatabase m_database;
        private readonly IMailing m_mailer;
        private readonly int m_delayHoursBetweenNotifications;
        private readonly LastMailings m_lastMailings;

        public Processor(Configuration configuration)
        {
            m_database = new Database(configuration);
            if (configuration.TestMode)
            {
                m_mailer = new MailingTest(configuration);
            }
            else
            {
                m_mailer = new Mailing(configuration);
            }
            m_delayHoursBetweenNotifications = configuration.DelayHoursBetweenNotifications;

            m_lastMailings = new LastMailings();
        }

        internal async Task RunAsync(CancellationToken cancellationToken)
        {
            Logging.Verbose($"Loading projects");
            var projects = await m_database.LoadProjectsAsync(cancellationToken);

            Logging.Verbose($"Query returned {projects.Count} overall results");

            // A cancel during the query ends the run without mailing or saving.
            if (cancellationToken.IsCancellationRequested)
            {
                m_mailer.Dispose();
                return;
            }

            // Projects without positive planned hours are left out, since their TresholdHours is 0
            // and any usage would match. For example, 120 planned hours at 80 percent notifies
            // from 96 used hours.
            var projectsThatNotify = projects.Where(p => p.ProjectHours > decimal.Zero && p.UsedHours >= p.TresholdHours).ToList();

            Logging.Information($"{projectsThatNotify.Count} projects have exceeded their treshold");

            if (projectsThatNotify.Count == 0)
            {
                m_mailer.Dispose();
                return;
            }

            foreach (var project in projectsThatNotify)
            {
                // Cancelling here leaves the loop; the times of mails already sent this run are
                // still saved.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // One timestamp serves both the delay check and the recorded send time.
                var now = DateTime.UtcNow;

                var lastMailing = m_lastMailings.GetLastMailing(project.ProjectId);

                // With the default 24 hours, a project mailed at 08:00 UTC is skipped until 08:00
                // UTC the next day; a project that was never mailed is not skipped.
                if (lastMailing > DateTime.MinValue && lastMailing.AddHours(m_delayHoursBetweenNotifications) > now)
                {
                    Logging.Verbose($"Skipping sending email for project id {project.ProjectId}, because last email was sent on {lastMailing.ToString("G")}");
                    continue;
                }

                // A failed send is not recorded, so the next run tries that project again.
                if (await m_mailer.SendMailsAsync(project))
                {
                    m_lastMailings.Update(project.ProjectId, now);
                }
            }

            // The map is written even when no send succeeded in this run.
            m_lastMailings.SaveToDisk();

            m_mailer.Dispose();
        }
    }

}

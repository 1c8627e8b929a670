/*
 * Holds the state and text building shared by the real mailer and the test mailer. The constructor
 * takes the sender, subject and receivers from the email settings and reads template.txt from the
 * program folder. GenerateSubject and GenerateMailBody replace the same placeholders, in the
 * subject and in the template, with values from a ProjectInfo.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class MailingBase
    {
        protected readonly string m_senderEmail;
        protected readonly string m_subject;
        protected readonly List<string> m_recipients;
        protected readonly string m_template;

        /// <summary>
        /// Lets one caller in at a time; MailingTest uses it to keep its file writes in sequence.
        /// </summary>
        protected readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);

        public MailingBase(Configuration configuration)
        {
            var mailSettings = configuration.EmailSettings;

            m_senderEmail = mailSettings.Sender;
            m_subject = mailSettings.Subject;
            m_recipients = mailSettings.Receivers;

            var templatePath = Path.Combine(Program.BasePath, "template.txt");
            // A missing template.txt throws here, so neither mailer can be built without it.
            m_template = File.ReadAllText(templatePath);
        }

        public string GenerateSubject(ProjectInfo projectInfo)
        {
            // Replace is case-sensitive, and numbers follow the current culture, so a ProjectHours
            // of 120.5 can appear as "120,5". %treshold% inserts the percentage, not
            // TresholdHours.
            return m_subject.Replace("%project_id%", projectInfo.ProjectId.ToString())
                .Replace("%project_name%", projectInfo.ProjectName)
                .Replace("%project_hours%", projectInfo.ProjectHours.ToString())
                .Replace("%treshold%", projectInfo.Treshold.ToString())
                .Replace("%used_hours%", projectInfo.UsedHours.ToString());
        }

        public string GenerateMailBody(ProjectInfo projectInfo)
        {
            return m_template.Replace("%project_id%", projectInfo.ProjectId.ToString())
                .Replace("%project_name%", projectInfo.ProjectName)
                .Replace("%project_hours%", projectInfo.ProjectHours.ToString())
                .Replace("%treshold%", projectInfo.Treshold.ToString())
                .Replace("%used_hours%", projectInfo.UsedHours.ToString());
        }
    }
}

/*
 * Sends one plain-text notification mail per project over SMTP. The constructor builds an
 * SmtpClient from the email settings. SendMailsAsync fills the subject and body through
 * MailingBase, addresses every configured receiver and reports success as a bool. Dispose releases
 * the client.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class Mailing : MailingBase, IMailing
    {
        private readonly SmtpClient m_smtpClient;

        public Mailing(Configuration configuration) : base(configuration)
        {
            var mailSettings = configuration.EmailSettings;

            // If the username or the password is blank, Credentials stays null and the client
            // connects without logging in.
            var credential = !String.IsNullOrWhiteSpace(mailSettings.Username) && !String.IsNullOrWhiteSpace(mailSettings.Password) ? new NetworkCredential(mailSettings.Username, mailSettings.Password) : null;

            m_smtpClient = new SmtpClient(mailSettings.ServerName)
            {
                Port = mailSettings.Port,
                Credentials = credential,
                EnableSsl = mailSettings.UseSSL
            };
        }

        public async Task<bool> SendMailsAsync(ProjectInfo projectInfo)
        {
            try
            {
                var mailMessage = new MailMessage
                {
                    From = new MailAddress(m_senderEmail),
                    Subject = GenerateSubject(projectInfo),
                    Body = GenerateMailBody(projectInfo),
                    IsBodyHtml = false,
                };

                // All receivers go on the To line of one message, so each of them sees the others.
                foreach (var receiver in m_recipients)
                {
                    mailMessage.To.Add(receiver);
                }

                // True is returned only after this send completes; any earlier exception, such as
                // a malformed address, lands in the catch.
                await m_smtpClient.SendMailAsync(mailMessage);
                Logging.Verbose($"Sent email for project {projectInfo.ProjectId} to {m_recipients.Count} recipients");
                return true;
            }
            catch(Exception ex)
            {
                // A failed send returns false, so the caller does not record the project as mailed.
                Logging.Error($"Error sending email. {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Processor calls this at the end of each run.
        /// </summary>
        public void Dispose()
        {
            m_smtpClient.Dispose();
        }
    }
}

/*
 * In test mode, writes each notification to a text file under TestMails instead of sending it. The
 * first send creates the file, named with its UTC time, and writes a header of sender and
 * recipients. Each call then appends a delimiter, the subject and the body. Dispose flushes and
 * closes the file.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class MailingTest : MailingBase, IMailing
    {
        private StreamWriter m_writer;
        /// <summary>
        /// A line of twenty dashes.
        /// </summary>
        private string Delimiter => "-".PadLeft(20, '-');

        public MailingTest(Configuration configuration) : base(configuration)
        { }

        public async Task<bool> SendMailsAsync(ProjectInfo projectInfo)
        {
            // The semaphore is held through all the writes, so concurrent calls cannot interleave
            // lines or open two files.
            await m_semaphore.WaitAsync();

            try
            {
                // Only the first send opens a file, so a run with no sends leaves no file.
                if (m_writer == null)
                {
                    var dir = Path.Combine(Program.BasePath, "TestMails");
                    var path = Path.Combine(dir, $"mails_{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}.txt");

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    m_writer = new StreamWriter(path);

                    m_writer.WriteLine("Sender: " + m_senderEmail);
                    m_writer.WriteLine("Recipients: " + String.Join(", ", m_recipients));
                    m_writer.Flush();
                }

                var subject = GenerateSubject(projectInfo);
                var mailBody = GenerateMailBody(projectInfo);

                m_writer.WriteLine(Delimiter);
                m_writer.WriteLine("Subject: " + subject);
                m_writer.WriteLine(Delimiter);
                m_writer.WriteLine(mailBody);
                return true;
            }
            finally
            {
                m_semaphore.Release();
            }
        }

        public void Dispose()
        {
            // The null checks cover a run that never wrote a mail.
            m_writer?.Flush();
            m_writer?.Close();
            m_writer?.Dispose();
        }
    }
}

/*
 * Holds the SMTP server, login, subject and receiver list from the email section of config.json;
 * Verify rejects a set that lacks what sending needs.
 */
namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class EmailSettings
    {
        public void Verify()
        {
            // Username and password are not checked, because Mailing sends without credentials
            // when either one is blank.
            if (string.IsNullOrWhiteSpace(ServerName) || Port < 1 || string.IsNullOrWhiteSpace(Subject) || string.IsNullOrWhiteSpace(Sender) || Receivers.Count == 0)
            {
                throw new System.Exception("Invalid Email Configuration.");
            }
        }

        public string ServerName { get; set; } = "mail.host.com";
        public int Port { get; set; } = 587;
        public bool UseSSL { get; set; } = true;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Subject { get; set; } = $"Project hourly limit exceeded";
        public string Sender { get; set; } = string.Empty;
        /// <summary>
        /// An empty list fails Verify, so at least one receiver must be configured.
        /// </summary>
        public System.Collections.Generic.List<string> Receivers { get; set; } = new System.Collections.Generic.List<string>();
    }
}

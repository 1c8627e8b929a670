/*
 * Reads the run settings from config.json in the program folder, checks them and can write them
 * back as indented JSON. Load is the entry point. When the file is absent, it writes a file of
 * defaults and throws so the file can be filled in. Otherwise it deserializes the file and runs
 * Verify, which also checks the nested email settings, and it logs and returns null when a check
 * fails.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class Configuration
    {
        /// <summary>
        /// JsonIgnore keeps the file path itself out of the JSON that Save writes.
        /// </summary>
        [JsonIgnore]
        private static string ConfigFilePath { get; set; } = Path.Combine(Program.BasePath, "config.json");

        public bool TestMode { get; set; } = false;

        public string LogLevel { get; set; } = "Information";

        public string DBConnectionString { get; set; } = "Data Source=(local)\\TIMECARD;Database=TIMECARD;Application Name=ProjectLimitEvaluator;Integrated Security=sspi;";

        /// <summary>
        /// Both field ids default to 0, which Verify rejects, so a freshly written default file
        /// fails until both are set to ids of 1 or more.
        /// </summary>
        public int ProjectHoursFieldId { get; set; } = 0;
        public int TresholdFieldId { get; set; } = 0;

        public int DelayHoursBetweenNotifications { get; set; } = 24;

        public EmailSettings EmailSettings { get; set; } = new EmailSettings();

        public void Verify()
        {
            if (string.IsNullOrWhiteSpace(DBConnectionString) || ProjectHoursFieldId < 1 || TresholdFieldId < 1)
            {
                throw new Exception("Invalid Configuration.");
            }

            EmailSettings.Verify();
        }

        public static Configuration Load()
        {
            if (!File.Exists(ConfigFilePath))
            {
                var config = new Configuration();
                // The defaults are written before the throw, so the next start finds a complete
                // file to edit.
                config.Save();
                throw new Exception($"Missing configuration. Please adjust config.json!");
            }

            var json = File.ReadAllText(ConfigFilePath);
            var settings = JsonConvert.DeserializeObject<Configuration>(json);
            try
            {
                settings.Verify();
            }
            catch (Exception ex)
            {
                Logging.Error(ex.Message);
                return null;
            }

            return settings;
        }

        public void Save()
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(ConfigFilePath, json);
        }
    }
}

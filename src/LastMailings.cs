/*
 * Remembers, per project id, the UTC time of the last notification in last_mailings.json beside
 * the program. The constructor loads the file once. Processor reads entries with GetLastMailing,
 * records sends with Update and writes the whole map back with SaveToDisk at the end of a run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class LastMailings
    {
        internal readonly Dictionary<int, DateTime> m_lastMailings; // projectId, DateTime
        internal readonly string m_fileName = "last_mailings.json";

        public LastMailings()
        {
            m_lastMailings = LoadLastMailings();
        }

        private Dictionary<int, DateTime> LoadLastMailings()
        {
            var path = Path.Combine(Program.BasePath, m_fileName);

            var dict = new Dictionary<int, DateTime>();

            // No file yet, as on a first run, means no project has been mailed.
            if (!File.Exists(path))
            {
                return dict;
            }

            try
            {
                var json = File.ReadAllText(path);
                var result = JsonConvert.DeserializeObject<Dictionary<int, DateTime>>(json);

                return result;
            }
            catch(Exception ex)
            {
                // An unreadable file is logged and treated as empty, so every project then counts
                // as never mailed.
                Logging.Error($"Error loading last mailings. {ex.Message}");
            }


            return dict;
        }

        public void Update(int projectId, DateTime dateTime)
        {
            // Adds the entry or overwrites it, so each project keeps only its latest time.
            if (m_lastMailings.ContainsKey(projectId))
            {
                m_lastMailings[projectId] = dateTime;
            }
            else
            {
                m_lastMailings.Add(projectId, dateTime);
            }
        }

        public DateTime GetLastMailing(int projectId)
        {
            if (m_lastMailings.ContainsKey(projectId))
            {
                return m_lastMailings[projectId];
            }
            // MinValue stands for never mailed, and Processor applies no delay to it.
            return DateTime.MinValue;
        }

        public void SaveToDisk()
        {
            var path = Path.Combine(Program.BasePath, m_fileName);

            var json = JsonConvert.SerializeObject(m_lastMailings, Formatting.Indented);

            File.WriteAllText(path, json);
        }
    }
}

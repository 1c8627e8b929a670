/*
 * Loads per-project hour totals from the TimeCard SQL database for the two configured free fields.
 * The constructor keeps the field ids and one SqlConnection built from the connection string.
 * GetConnection opens that connection when needed, and LoadProjectsAsync runs one grouped query,
 * parses each row into a ProjectInfo and returns the list. Errors do not propagate: a bad row is
 * logged and skipped, and a connection or query error is logged and ends with the rows read so
 * far.
 */
using BrataBex.TimeCard10.ProjectNotificationWorker.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Threading;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class Database : IDatabase
    {
        /// <summary>
        /// Free-field id whose per-project value holds the planned project hours as text.
        /// </summary>
        private readonly int m_projectHoursField;
        /// <summary>
        /// Free-field id whose per-project value holds the treshold percentage as text.
        /// </summary>
        private readonly int m_tresholdFreeField;
        private readonly SqlConnection m_sqlConnection;


        internal Database(Configuration configuration)
        {
            m_projectHoursField = configuration.ProjectHoursFieldId;
            m_tresholdFreeField = configuration.TresholdFieldId;

            m_sqlConnection = new SqlConnection(configuration.DBConnectionString);
        }

        /// <summary>
        /// Opens the shared connection only when it is not already open, and returns the same
        /// instance on every call.
        /// </summary>
        internal async Task<SqlConnection> GetConnection(CancellationToken cancellationToken)
        {
            if (m_sqlConnection.State != ConnectionState.Open)
            {
                await m_sqlConnection.OpenAsync(cancellationToken);
            }

            return m_sqlConnection;
        }

        public async Task<List<ProjectInfo>> LoadProjectsAsync(CancellationToken cancellationToken)
        {
            var results = new List<ProjectInfo>();


            // Any error from opening or querying is logged here, and the method still returns
            // results, which may be empty or partial.
            try
            {
                using (var connection = await GetConnection(cancellationToken))
                {
                    // The two inner joins keep only projects that have both free-field values. The
                    // left join with ISNULL gives a project without daily rows sums of 0 instead
                    // of dropping it. The grouping totals all daily durations and breaks per
                    // project and its two values.
                    using (var command = new SqlCommand("SELECT" +
                        " p.Id, p.Name, ffp1.Value as ProjectHours, ffp2.Value as Treshold, ISNULL(SUM(dp.BreakInSec), 0) AS BreakInSeconds, ISNULL(SUM(dp.DurationInSec), 0) AS DurationSeconds " +
                        "FROM tblPROJECT p " +
                        "JOIN tblFREEFIELD_PROJECT ffp1 ON p.Id = ffp1.refProject AND ffp1.refFreeField = @projectHoursField " +
                        "JOIN tblFREEFIELD_PROJECT ffp2 ON p.Id = ffp2.refProject AND ffp2.refFreeField = @tresholdFreeField " +
                        "LEFT JOIN viewDAILY_PROJECTS dp ON p.Id = dp.refProject " +
                        "GROUP BY p.Id, p.Name, ffp1.Value, ffp2.Value", connection))
                    {
                        // The ids are bound as parameters rather than written into the SQL text.
                        command.Parameters.AddWithValue("@projectHoursField", m_projectHoursField);
                        command.Parameters.AddWithValue("@tresholdFreeField", m_tresholdFreeField);

                        var reader = await command.ExecuteReaderAsync(cancellationToken);

                        while (await reader.ReadAsync(cancellationToken))
                        {
                            // A bad row is logged as an error and skipped, so one unparsable
                            // project does not stop the others.
                            try
                            {
                                var projectId = (int)reader["Id"];

                                var projectName = (string)reader["name"];

                                var projectHoursString = (string)reader["ProjectHours"];
                                // Free-field values are stored as strings, so they are parsed with
                                // the current culture. For example, "120" gives 120, while "abc"
                                // throws into this row's catch and the row is skipped.
                                if (!decimal.TryParse(projectHoursString, out var projectHours))
                                {
                                    throw new Exception($"Unable to parse project hours value \"{projectHoursString}\" for project Id {projectId}");
                                }

                                var tresholdString = (string)reader["Treshold"];
                                if (!decimal.TryParse(tresholdString, out var treshold))
                                {
                                    throw new Exception($"Unable to parse treshold value \"{tresholdString}\" for project Id {projectId}");
                                }

                                // Durations and breaks stay in seconds here; ProjectInfo converts
                                // them to hours.
                                var secondsSum = (int)reader["DurationSeconds"];

                                var breakSeconds = (int)reader["BreakInSeconds"];

                                var info = new ProjectInfo()
                                {
                                    ProjectId = projectId,
                                    ProjectName = projectName,
                                    ProjectHours = projectHours,
                                    Treshold = treshold,
                                    BreakInSeconds = breakSeconds,
                                    DurationSeconds = secondsSum
                                };

                                results.Add(info);

                                // TresholdHours and UsedHours in this message are computed by
                                // ProjectInfo from the values just set.
                                Logging.Verbose($"Queried project {info.ProjectId} " +
                                                      $"({info.ProjectName}) " +
                                                      $"with {info.ProjectHours} project hours, " +
                                                      $"{info.Treshold}% treshold ({info.TresholdHours} hours), " +
                                                      $"{info.UsedHours} used hours (breaks already deducted))");
                            }
                            catch (Exception ex)
                            {
                                Logging.Error(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error connecting to the database. {ex.Message}");
            }

            return results;
        }
    }
}

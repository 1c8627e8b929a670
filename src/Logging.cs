/*
 * Wraps Serilog in a static logger that writes to rolling files under Logs in the given base path.
 * A shared LoggingLevelSwitch sets the minimum level. Initialize can therefore start at a default,
 * and SetLogLevel can change it later, as Program does once the configured level is known. Each
 * wrapper passes its text to the global Log as the message template.
 */
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal static class Logging
    {
        private static LogEventLevel MapLogLevel(string input)
        {
            // Matching ignores case and outer spaces, and any name not listed, such as "warn",
            // falls back to Information.
            switch (input.ToLower().Trim())
            {
                case "critical":
                case "fatal":
                    return LogEventLevel.Fatal;

                case "error":
                    return LogEventLevel.Error;

                case "warning":
                    return LogEventLevel.Warning;

                case "info":
                case "information":
                    return LogEventLevel.Information;

                case "debug":
                    return LogEventLevel.Debug;

                case "trace":
                case "verbose":
                    return LogEventLevel.Verbose;
            }

            return LogEventLevel.Information;
        }

        /// <summary>
        /// Starts at Information, and the logger consults it for each event, so a change takes
        /// effect without rebuilding the logger.
        /// </summary>
        private static LoggingLevelSwitch LevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

        public static void Initialize(string basePath, string minLevel = "information", RollingInterval rollingInterval = RollingInterval.Day, string fileName = "log.txt")
        {
            LevelSwitch.MinimumLevel = MapLogLevel(minLevel);

            // The file sink accepts every level, so the switch alone decides what is written. Each
            // file is capped at 1024 * 1024 * 1024 bytes (1 GiB), and 31 files are retained, about
            // a month with daily rolling.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .WriteTo.File(
                    Path.Combine(basePath, "Logs", fileName),
                    LogEventLevel.Verbose,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: rollingInterval,
                    retainedFileCountLimit: 31
                )
                .CreateLogger();
        }

        public static void SetLogLevel(string minLevel)
        {
            LevelSwitch.MinimumLevel = MapLogLevel(minLevel);
        }

        /// <summary>
        /// The text is passed as a Serilog template, so any braces in it are read as placeholders.
        /// </summary>
        public static void Debug(string messageTemplate)
        {
            Log.Debug(messageTemplate);
        }

        public static void Verbose(string messageTemplate)
        {
            Log.Verbose(messageTemplate);
        }

        public static void Error(string messageTemplate)
        {
            Log.Error(messageTemplate);
        }

        public static void Fatal(string messageTemplate)
        {
            Log.Fatal(messageTemplate);
        }

        public static void Information(string messageTemplate)
        {
            Log.Information(messageTemplate);
        }

        public static void Warning(string messageTemplate)
        {
            Log.Warning(messageTemplate);
        }
    }
}

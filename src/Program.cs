/*
 * Starts the worker in order: file logging, then loading and checking the configuration, then its
 * log level, then one Processor pass. An invalid configuration prints a message and returns; a
 * missing one throws from Load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrataBex.TimeCard10.ProjectNotificationWorker
{
    internal class Program
    {
        /// <summary>
        /// The program folder; config, template, mailing state and logs are all resolved from it.
        /// </summary>
        internal static string BasePath = AppDomain.CurrentDomain.BaseDirectory;

        internal static CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        private static async Task Main(string[] args)
        {
            // Logging starts before the configuration is read, at the Information default, so
            // errors from Load are written to the log.
            Logging.Initialize(BasePath);

            var configuration = Configuration.Load();

            if (configuration == null)
            {
                Console.WriteLine("Invalid Configuration!");
                return;
            }

            // The level from the configuration replaces the default only now, after it has passed
            // Verify.
            Logging.SetLogLevel(configuration.LogLevel);

            Logging.Information($"Program started");

            var mainProcessor = new Processor(configuration);
            await mainProcessor.RunAsync(CancellationTokenSource.Token);
        }

    }
}

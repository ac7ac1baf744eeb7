using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Tests.Phone
{
    /// <summary>
    /// Keeps what the service logs, so that a test can wait for a step that leaves no other trace.
    /// </summary>
    internal static class LogCapture
    {
        private static readonly MemoryTarget Target = new MemoryTarget { Layout = "${message}", MaxLogsCount = 2000 };

        static LogCapture()
        {
            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels(Target);
            LogManager.Configuration = configuration;
        }

        public static int Count => Target.Logs.Count;

        /// <summary>
        /// Waits for a line containing the text that was logged after the given count of lines.
        /// </summary>
        public static async Task<bool> WaitForAsync(string text, int after, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (Target.Logs.Skip(after).ToList().Any(line => line.Contains(text)))
                {
                    return true;
                }

                await Task.Delay(100);
            }

            return false;
        }
    }
}

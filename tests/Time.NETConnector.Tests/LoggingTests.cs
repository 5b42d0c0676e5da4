/*
 * Checks that Logging.Warn with a type writes through the NLog logger named by that type's full
 * name. Output is captured in a memory target whose layout prints the logger name before the
 * message.
 */
using Daldemex.TimingUC.Utils;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Time.NETConnector.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void AMessageOfAClassGoesToTheLoggerOfThatClass()
        {
            MemoryTarget memory = new MemoryTarget { Layout = "${logger} ${message}" };
            LoggingConfiguration configuration = new LoggingConfiguration();
            // only this class's logger, as the other tests log meanwhile
            configuration.AddRuleForAllLevels(memory, typeof(LoggingTests).FullName);
            // This replaces the global NLog configuration, so it has to come before the Warn call
            // to capture it.
            LogManager.Configuration = configuration;

            Logging.Warn(typeof(LoggingTests), "of a class");

            Assert.Equal(new[] { "Time.NETConnector.Tests.LoggingTests of a class" }, memory.Logs);
        }
    }
}

/*
 * Checks that UpdaterServiceLoggerDelegate sends each of its six methods to log4net at the
 * expected level, with the text "[file:line] function: message". LogVerbose logs at Debug, and
 * LogAOL logs at Info with an "[AOL]" prefix.
 */
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace UpdaterService.Tests
{
    public class UpdaterServiceLoggerDelegateTests
    {
        [Fact]
        public void EachMethodLogsAtItsLevel()
        {
            var appender = new MemoryAppender();
            // A MemoryAppender on the repository of the delegate's assembly captures the events in
            // memory so they can be inspected.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(UpdaterServiceLoggerDelegate).Assembly), appender);
            var logger = new UpdaterServiceLoggerDelegate();

            // The arguments are file, function, message and line, as the expected strings show.
            logger.LogFatal("a.cpp", "Fatal", "m1", 1);
            logger.LogError("a.cpp", "Error", "m2", 2);
            logger.LogWarning("a.cpp", "Warning", "m3", 3);
            logger.LogInfo("a.cpp", "Info", "m4", 4);
            logger.LogVerbose("a.cpp", "Verbose", "m5", 5);
            logger.LogAOL("a.cpp", "Aol", "m6", 6);

            // Only events from the delegate's own logger are compared, so other output in that
            // repository does not count. The expected array fixes both order and count.
            var events = appender.GetEvents().Where(e => e.LoggerName == typeof(UpdaterServiceLoggerDelegate).FullName)
                .Select(e => (e.Level, e.RenderedMessage));
            Assert.Equal(new[]
            {
                (Level.Fatal, "[a.cpp:1] Fatal: m1"),
                (Level.Error, "[a.cpp:2] Error: m2"),
                (Level.Warn, "[a.cpp:3] Warning: m3"),
                (Level.Info, "[a.cpp:4] Info: m4"),
                (Level.Debug, "[a.cpp:5] Verbose: m5"),
                (Level.Info, "[AOL][a.cpp:6] Aol: m6"),
            }, events);
        }
    }
}

 using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace DraveTec
{
    /// <summary>
    /// Sends NLog output at every level to the same file as PrivitixLogger, so call it only after a
    /// log file path is set.
    /// </summary>
    public class NLogging
    {
        static LoggingConfiguration logConfig = new LoggingConfiguration();

        public static string LogFile { get; private set; }
        public static void ConfigureNLogTargets()
        {
            var minLevel = LogLevel.Trace;

            LogFile = PrivitixLogger.LogFileName();

            var fileTarget = new FileTarget()
            {
                Name = "file",
                FileName = LogFile,
                KeepFileOpen = false,
                Layout = @"${longdate}|${callsite:filename=false:includesourcepath=false:includeNamespace=false:className=true:methodName=false}|${level:uppercase=true}|${message}",
                ArchiveFileName = LogFile + "${shortdate}.{#####}",
                ArchiveAboveSize = 1000000, // 1MB
                MaxArchiveFiles = 1
            };

            // Each call adds another rule to the same configuration, so calling it twice
            // duplicates output.
            logConfig.AddRule(minLevel, LogLevel.Fatal, fileTarget, "*");

            LogManager.Configuration = logConfig;
        }
    }
}

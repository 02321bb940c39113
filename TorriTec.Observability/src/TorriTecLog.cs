/*
 * Installs Serilog as the process-wide logger from a small options object and gives static
 * shortcuts to it, plus a scope that tags events with a correlation id. FromEnvironment builds the
 * options, and two environment variables can override the directory and the level. Initialize
 * replaces Log.Logger, so until it runs the shortcuts write to Serilog's default logger.
 * CloseAndFlush writes out pending events before exit.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace TorriTec.Observability
{
    public sealed class TorriTecLogOptions
    {
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string LogDirectory { get; set; }
        public bool WriteToConsole { get; set; }
        public LogEventLevel MinimumLevel { get; set; } = LogEventLevel.Information;

        /// <summary>
        /// The given values, with TORRITEC_LOG_DIRECTORY and TORRITEC_LOG_LEVEL (Verbose … Fatal) taking precedence
        /// when set.
        /// </summary>
        public static TorriTecLogOptions FromEnvironment(string applicationName, string applicationVersion, string logDirectory, bool writeToConsole)
        {
            // A blank or whitespace-only value falls back to the logDirectory argument.
            var directory = Environment.GetEnvironmentVariable("TORRITEC_LOG_DIRECTORY");
            var options = new TorriTecLogOptions
            {
                ApplicationName = applicationName,
                ApplicationVersion = applicationVersion,
                LogDirectory = string.IsNullOrWhiteSpace(directory) ? logDirectory : directory,
                WriteToConsole = writeToConsole
            };
            // The value is parsed without regard to case; an unset or unrecognised value keeps the
            // Information default.
            if (Enum.TryParse(Environment.GetEnvironmentVariable("TORRITEC_LOG_LEVEL"), true, out LogEventLevel level))
                options.MinimumLevel = level;
            return options;
        }
    }

    /// <summary>
    /// A thin face over Serilog: one file a day under the log directory (ApplicationName-yyyyMMdd.log), and the
    /// console when asked; each event carries the correlation id of the command it belongs to.
    /// </summary>
    public static class TorriTecLog
    {
        /// <summary>
        /// CorrelationId comes from LogContext through Enrich.FromLogContext. The Application and
        /// Version properties added below are attached to each event, but this template does not
        /// print them.
        /// </summary>
        private const string Template =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {CorrelationId} {Message:lj}{NewLine}{Exception}";

        public static void Initialize(TorriTecLogOptions options)
        {
            var configuration = new LoggerConfiguration()
                .MinimumLevel.Is(options.MinimumLevel)
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", options.ApplicationName)
                .Enrich.WithProperty("Version", options.ApplicationVersion)
                .WriteTo.File(Path.Combine(options.LogDirectory, options.ApplicationName + "-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, outputTemplate: Template);
            if (options.WriteToConsole)
                configuration = configuration.WriteTo.Console(outputTemplate: Template);
            Log.Logger = configuration.CreateLogger();
        }

        /// <summary>
        /// These forward straight to the static Log, so they use whatever logger Initialize
        /// installed last.
        /// </summary>
        public static void Information(string messageTemplate, params object[] values) => Log.Information(messageTemplate, values);

        public static void Warning(string messageTemplate, params object[] values) => Log.Warning(messageTemplate, values);

        public static void Error(Exception exception, string messageTemplate, params object[] values) => Log.Error(exception, messageTemplate, values);

        public static void CloseAndFlush() => Log.CloseAndFlush();
    }

    /// <summary>Marks every event logged inside the scope with the command's correlation id.</summary>
    public static class CorrelationContext
    {
        public static IDisposable Begin(string correlationId, string parentCorrelationId, string operation)
        {
            // A null correlation id is replaced with a new GUID in 32-digit form, so every scope
            // carries one. The three properties are pushed in this order.
            return new Scope(
                LogContext.PushProperty("CorrelationId", correlationId ?? Guid.NewGuid().ToString("N")),
                LogContext.PushProperty("ParentCorrelationId", parentCorrelationId),
                LogContext.PushProperty("Operation", operation));
        }

        private sealed class Scope : IDisposable
        {
            private readonly IDisposable[] _properties;

            public Scope(params IDisposable[] properties) => _properties = properties;

            public void Dispose()
            {
                // Popped in reverse, as LogContext expects.
                for (var index = _properties.Length - 1; index >= 0; index--) _properties[index].Dispose();
            }
        }
    }
}

/*
 * Sets up the process-wide Serilog logger once and provides a one-line exception summary.
 * Initialize builds a console sink, a per-run rolling file and an optional remote sink, then
 * stores the result both in Log and in Serilog's static Log.Logger. If setup throws, a
 * console-only logger takes its place. FormatException feeds the private enricher's
 * ExceptionSummary property and is also used by the remote sink. Until Initialize runs, Log has no
 * sinks, so events written to it go nowhere.
 */
using Serilog;
using Serilog.Core;
using System.Diagnostics;
using System.Reflection;
using MidaRel.Versioning;
using Serilog.Events;

namespace MidaRel.Logging;

public static class Logger
{
    private static readonly object _sync = new();

    /// <summary>
    /// Set during Initialize, and also the marker that initialization has already happened.
    /// </summary>
    public static string? CurrentLogFilePath { get; private set; }

    public static ILogger Log { get; private set; } = new LoggerConfiguration().CreateLogger();

    /// <summary>
    /// The remote log sink, if configured. Consumers can call Configure() on it.
    /// </summary>
    public static RemoteLogSink? RemoteSink { get; private set; }

    public static void Initialize(
        string appName = "MidaRel",
        LogEventLevel consoleLevel = LogEventLevel.Warning,
        bool debugMode = false,
        RemoteLogSink? remoteSink = null)
    {
        // Unlocked check for the common already-initialized case. The check is repeated under the
        // lock so two racing callers cannot both build a logger.
        if (CurrentLogFilePath is not null)
        {
            return;
        }

        lock (_sync)
        {
            if (CurrentLogFilePath is not null)
            {
                return;
            }

            if (debugMode)
            {
                // In debug mode, Serilog's internal diagnostics go to stderr and are also appended
                // to selflog.txt in a folder named after appName under the temp directory. Any
                // error while writing them is swallowed.
                Serilog.Debugging.SelfLog.Enable(msg =>
                {
                    try
                    {
                        Console.Error.WriteLine(msg);
                        var selfLogDirectory = Path.Combine(Path.GetTempPath(), appName);
                        Directory.CreateDirectory(selfLogDirectory);
                        File.AppendAllText(
                            Path.Combine(selfLogDirectory, "selflog.txt"),
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
                    }
                    catch { }
                });
            }
            else
            {
                Serilog.Debugging.SelfLog.Disable();
            }

            try
            {
                var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var informationalVersion = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;
                // The VersionManager value wins. When it is blank or "Unknown", the informational
                // version is used, then the assembly version, then the literal "Unknown".
                var version = new VersionManager().GetVersion();
                if (string.IsNullOrWhiteSpace(version) ||
                    version.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    version = informationalVersion ??
                              entryAssembly.GetName().Version?.ToString() ??
                              "Unknown";
                }

                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // MIDAREL_LOGDIR overrides the default folder when it is set and not blank.
                var logDirectory = Environment.GetEnvironmentVariable("MIDAREL_LOGDIR");
                if (string.IsNullOrWhiteSpace(logDirectory))
                {
                    logDirectory = OperatingSystem.IsWindows()
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MidaRel", "Logs")
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                }

                Directory.CreateDirectory(logDirectory);
                // The start time in the name gives each run its own file, for example
                // "midarel-log-20240101-093000.txt" for an app named "MidaRel".
                CurrentLogFilePath = Path.Combine(logDirectory, $"{appName.ToLowerInvariant()}-log-{timestamp}.txt");

                // Debug mode prints the full exception on its own lines; otherwise only the
                // one-line ExceptionSummary follows the message.
                var consoleOutputTemplate = debugMode
                    ? "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                    : "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{ExceptionSummary}{NewLine}";

                // The logger minimum is Debug, so Verbose events are filtered out before any sink
                // sees them. Events with source context
                // Microsoft.EntityFrameworkCore.Database.Command below Warning are dropped. The
                // console then shows only consoleLevel and above, which is Warning by default.
                var consoleSink = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .MinimumLevel.Override("Microsoft.EntityFrameworkCore.Database.Command", LogEventLevel.Warning)
                    .Enrich.FromLogContext()
                    .Enrich.WithProperty("App", appName)
                    .Enrich.WithProperty("Version", version)
                    .Enrich.WithProperty("InformationalVersion", informationalVersion ?? "Unknown")
                    .Enrich.WithProcessId()
                    .Enrich.WithThreadId()
                    .Enrich.With<ExceptionSummaryEnricher>()
                    .WriteTo.Console(consoleLevel, consoleOutputTemplate);

                // The file rolls to a new file after 5,000,000 bytes, keeps at most 10 files and
                // is flushed to disk every second.
                var config = consoleSink
                    .WriteTo.File(
                        CurrentLogFilePath,
                        LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        shared: false,
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: 5_000_000,
                        retainedFileCountLimit: 10,
                        flushToDiskInterval: TimeSpan.FromSeconds(1),
                        buffered: false);

                // The remote sink receives every event that passes the logger minimum and then
                // applies its own level filter. RemoteSink is exposed only once the sink is
                // attached.
                if (remoteSink is not null)
                {
                    config.WriteTo.Sink(remoteSink, LogEventLevel.Verbose);
                    RemoteSink = remoteSink;
                }

                Log = config.CreateLogger();
                // Replacing Serilog's static logger as well lets code that calls Serilog.Log
                // directly write to the same sinks.
                Serilog.Log.Logger = Log;

                Log.Information("{App} logger initialized", appName);
                Log.Information("{App} version: {Version}", appName, version);
                if (!string.IsNullOrWhiteSpace(informationalVersion) &&
                    !string.Equals(informationalVersion, version, StringComparison.Ordinal))
                {
                    Log.Information("{App} informational version: {InformationalVersion}", appName, informationalVersion);
                }
                Log.Information("Log file: {Path}", CurrentLogFilePath);
            }
            catch (Exception ex)
            {
                // The fallback writes Debug and above to the console and still attaches the remote
                // sink, so the setup error itself is recorded.
                var fallback = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.Console(
                        LogEventLevel.Verbose,
                        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
                if (remoteSink is not null)
                {
                    fallback.WriteTo.Sink(remoteSink, LogEventLevel.Verbose);
                    RemoteSink = remoteSink;
                }
                Log = fallback.CreateLogger();
                Serilog.Log.Logger = Log;
                Log.Error(ex, "Failed to initialize file logging; using console fallback");
            }
        }
    }

    /// <summary>
    /// Builds a single-line chain of exception type names and messages, outer first, joined by " |
    /// ", with line breaks in messages turned into spaces. For example, an
    /// InvalidOperationException "Load failed" wrapping an IOException "Disk\nfull" gives
    /// "InvalidOperationException: Load failed | IOException: Disk full". A null exception gives an
    /// empty string.
    /// </summary>
    public static string FormatException(Exception? ex)
    {
        if (ex is null)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        var current = ex;
        var depth = 0;

        // At most five levels are written. If a sixth inner exception exists, " | ..." marks the
        // cut.
        while (current is not null && depth < 5)
        {
            if (depth > 0)
            {
                builder.Append(" | ");
            }

            builder.Append(current.GetType().Name);
            if (!string.IsNullOrWhiteSpace(current.Message))
            {
                builder.Append(": ");
                builder.Append(current.Message.ReplaceLineEndings(" ").Trim());
            }

            current = current.InnerException;
            depth++;
        }

        if (current is not null)
        {
            builder.Append(" | ...");
        }

        return builder.ToString();
    }

    /// <summary>
    /// For events that carry an exception, adds ExceptionSummary as " | " plus the FormatException
    /// text, which the non-debug console template prints after the message. An existing property of
    /// that name is kept.
    /// </summary>
    private sealed class ExceptionSummaryEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Exception is null)
            {
                return;
            }

            var summary = FormatException(logEvent.Exception);
            if (string.IsNullOrEmpty(summary))
            {
                return;
            }

            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty("ExceptionSummary", " | " + summary));
        }
    }
}

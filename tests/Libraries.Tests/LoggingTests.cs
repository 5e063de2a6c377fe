/*
 * Checks the shared logger against a real log file. A class fixture initializes the logger once,
 * pointing it at a temp folder. The tests read that file back to check the startup lines, level
 * tags and exception formatting.
 */
using Microsoft.Extensions.Logging;
using MidaRel.Logging;

namespace Libraries.Tests;

/// <summary>Initializes the process-wide logger once, with its file in a temp folder.</summary>
public sealed class LogDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("midarel-logs-").FullName;

    public LogDir()
    {
        var old = Environment.GetEnvironmentVariable("MIDAREL_LOGDIR");
        // The variable is set only around initialization and restored afterwards, so the logger
        // must pick up the folder at that point.
        Environment.SetEnvironmentVariable("MIDAREL_LOGDIR", Path);
        try { Logger.Initialize("TestApp"); }
        finally { Environment.SetEnvironmentVariable("MIDAREL_LOGDIR", old); }
    }

    public string Read()
    {
        // ReadWrite sharing is needed because the logger still holds the file open for writing.
        using var reader = new StreamReader(new FileStream(
            Logger.CurrentLogFilePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
        (Logger.Log as IDisposable)?.Dispose();
        Directory.Delete(Path, recursive: true);
    }
}

public class LoggingTests(LogDir dir) : IClassFixture<LogDir>
{
    [Fact]
    public void InitializeWritesItsFileUnderTheLogDir()
    {
        var file = Logger.CurrentLogFilePath!;
        Assert.Equal(dir.Path, System.IO.Path.GetDirectoryName(file));
        // The name is the lowercased app name followed by an eight-digit date and six-digit time.
        Assert.Matches(@"^testapp-log-\d{8}-\d{6}\.txt$", System.IO.Path.GetFileName(file));
        var text = dir.Read();
        Assert.Contains("[INF] TestApp logger initialized", text);
        Assert.Contains("Log file: " + file, text);
    }

    [Fact]
    public void FormatExceptionJoinsTheChain()
    {
        Assert.Equal("", Logger.FormatException(null));
        // Line breaks in a message become spaces, and inner exceptions are joined with a bar.
        Assert.Equal("InvalidOperationException: a b | IOException: disk full",
            Logger.FormatException(new InvalidOperationException("a\nb", new IOException("disk full"))));

        Exception deep = new("6");
        for (var i = 5; i >= 1; i--) deep = new Exception(i.ToString(), deep);
        // A six-deep chain shows its first five messages, then an ellipsis.
        Assert.Equal("Exception: 1 | Exception: 2 | Exception: 3 | Exception: 4 | Exception: 5 | ...",
            Logger.FormatException(deep));
    }

    [Fact]
    public void ForwardingProviderMapsLevels()
    {
        using var provider = new ForwardingLoggerProvider();
        var log = provider.CreateLogger("Cat");
        Assert.False(log.IsEnabled(LogLevel.Trace)); // Verbose is below the logger's Debug minimum
        foreach (var level in Enum.GetValues<LogLevel>())
            log.Log(level, "fwd {Level}", level);

        var text = dir.Read();
        // Trace is never written, matching the disabled check above.
        Assert.DoesNotContain("fwd Trace", text);
        Assert.Contains("[DBG] fwd Debug", text);
        Assert.Contains("[INF] fwd Information", text);
        Assert.Contains("[WRN] fwd Warning", text);
        Assert.Contains("[ERR] fwd Error", text);
        Assert.Contains("[FTL] fwd Critical", text);
        // None is written at the information level.
        Assert.Contains("[INF] fwd None", text);
    }
}

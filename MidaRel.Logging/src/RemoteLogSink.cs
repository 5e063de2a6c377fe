/*
 * Collects log events at or above a minimum level in an in-memory queue and posts them as JSON
 * batches through an HTTP client supplied later by Configure. Emit enqueues and calls TryFlush
 * once 50 entries are waiting; the timer, Configure and Dispose call it too. TryFlush lets only
 * one background flush run at a time. Each flush sends up to 100 entries and counts consecutive
 * failures to back off. Until Configure runs, events simply accumulate, up to 500.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace MidaRel.Logging;

/// <summary>
/// A Serilog sink that buffers log events and submits them in batches to a
/// remote server over an authenticated HTTP client.
/// </summary>
public sealed class RemoteLogSink : ILogEventSink, IDisposable
{
    /// <summary>
    /// Queue size at which Emit starts a flush without waiting for the timer.
    /// </summary>
    private const int FlushThreshold = 50;
    private const int MaxBatchSize = 100;
    /// <summary>
    /// Once the queue holds this many entries, new events are dropped.
    /// </summary>
    private const int MaxQueueDepth = 500;
    private const int MaxMessageLength = 4000;

    private readonly ConcurrentQueue<BufferedEntry> _buffer = new();
    private readonly Timer _flushTimer;
    private readonly string _source;
    private readonly LogEventLevel _minimumLevel;
    private Func<CancellationToken, Task<HttpClient>>? _clientFactory;
    private volatile bool _configured;
    /// <summary>
    /// Holds 1 while a flush task runs and 0 otherwise; it is switched only with Interlocked.
    /// </summary>
    private int _flushing;
    /// <summary>
    /// Reset to 0 by a successful submit and by Configure.
    /// </summary>
    private int _consecutiveFailures;
    private string _submitPath = "/api/logs/submit";

    public RemoteLogSink(
        string source,
        LogEventLevel minimumLevel = LogEventLevel.Warning,
        int flushIntervalMs = 30_000)
    {
        _source = source ?? "unknown";
        _minimumLevel = minimumLevel;
        // The timer first fires after flushIntervalMs and then repeats at that interval, which is
        // 30 seconds by default.
        _flushTimer = new Timer(_ => TryFlush(), null, flushIntervalMs, flushIntervalMs);
    }

    /// <summary>
    /// A null or blank submitPath keeps the current path, and the path is posted relative to the
    /// client's base address. Configuring resets the failure count and flushes whatever was
    /// buffered so far.
    /// </summary>
    public void Configure(Func<CancellationToken, Task<HttpClient>> authenticatedClientFactory, string submitPath = null!)
    {
        _clientFactory = authenticatedClientFactory ?? throw new ArgumentNullException(nameof(authenticatedClientFactory));
        if (!string.IsNullOrWhiteSpace(submitPath))
        {
            _submitPath = submitPath;
        }

        Interlocked.Exchange(ref _consecutiveFailures, 0);
        _configured = true;
        Serilog.Debugging.SelfLog.WriteLine(
            "[RemoteLogSink] Configured with HTTP transport, source={0}, buffered={1}",
            _source, _buffer.Count);
        TryFlush();
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Level < _minimumLevel)
        {
            return;
        }

        if (_buffer.Count >= MaxQueueDepth)
        {
            return;
        }

        // Messages are rendered with their property values and cut to 4000 characters.
        var message = logEvent.RenderMessage();
        if (message.Length > MaxMessageLength)
        {
            message = message[..MaxMessageLength];
        }

        _buffer.Enqueue(new BufferedEntry
        {
            Level = logEvent.Level.ToString(),
            Message = message,
            Timestamp = logEvent.Timestamp,
            Properties = RenderProperties(logEvent),
        });

        if (_buffer.Count >= FlushThreshold)
        {
            TryFlush();
        }
    }

    /// <summary>
    /// Stops the timer, then starts one last flush, which sends at most one batch.
    /// </summary>
    public void Dispose()
    {
        _flushTimer.Dispose();
        TryFlush();
    }

    private void TryFlush()
    {
        // If a flush is already running, this call does nothing, and buffered entries wait for the
        // next trigger.
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await FlushAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Debugging.SelfLog.WriteLine("[RemoteLogSink] Flush error: {0}", ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        });
    }

    private async Task FlushAsync()
    {
        if (_buffer.IsEmpty)
        {
            return;
        }

        if (!_configured || _clientFactory is null)
        {
            return;
        }

        var failures = Volatile.Read(ref _consecutiveFailures);
        // After five straight failures, only every fifth attempt is sent. At 5 the submit is
        // tried; a failure makes it 6; calls at 6 to 9 just count up; and 10 tries again. Skipped
        // calls leave the queue untouched.
        if (failures >= 5 && failures % 5 != 0)
        {
            Interlocked.Increment(ref _consecutiveFailures);
            return;
        }

        // The batch leaves the queue before sending, so entries from a failed submit are not sent
        // again.
        var entries = new List<BufferedEntry>(MaxBatchSize);
        while (entries.Count < MaxBatchSize && _buffer.TryDequeue(out var item))
        {
            entries.Add(item);
        }

        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            // The 10-second limit covers both getting the client and the POST.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var client = await _clientFactory(cts.Token).ConfigureAwait(false);

            var payload = JsonEnvelope(entries);
            var json = System.Text.Json.JsonSerializer.Serialize(payload, JsonOpts);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(_submitPath, content, cts.Token).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                Interlocked.Exchange(ref _consecutiveFailures, 0);
            }
            else
            {
                Interlocked.Increment(ref _consecutiveFailures);
                var body = string.Empty;
                try
                {
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch {}
                Serilog.Debugging.SelfLog.WriteLine(
                    "[RemoteLogSink] Submit returned {0}: {1}", (int)response.StatusCode, body);
            }
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _consecutiveFailures);
            Serilog.Debugging.SelfLog.WriteLine("[RemoteLogSink] Submit failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Produces {source, entries:[{level, message, timestamp, properties}]}. Here properties is a
    /// JSON object already serialized to a string, and JsonOpts leaves it out when null.
    /// </summary>
    private object JsonEnvelope(List<BufferedEntry> entries) => new
    {
        source = _source,
        entries = entries.ConvertAll(e => new
        {
            level = e.Level,
            message = e.Message,
            timestamp = e.Timestamp,
            properties = e.Properties,
        }),
    };

    /// <summary>
    /// Returns null when there are no properties and no exception, or if writing fails. The
    /// enrichment properties added by Logger.Initialize are skipped, and every other value is
    /// written as its Serilog string form. An exception is added as "exception" using
    /// Logger.FormatException.
    /// </summary>
    private static string? RenderProperties(LogEvent logEvent)
    {
        if (logEvent.Properties.Count == 0 && logEvent.Exception is null)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream();
            using var writer = new System.Text.Json.Utf8JsonWriter(stream);
            writer.WriteStartObject();

            foreach (var (key, value) in logEvent.Properties)
            {
                if (key is "App" or "Version" or "InformationalVersion" or "ProcessId" or "ThreadId" or "ExceptionSummary")
                {
                    continue;
                }

                writer.WritePropertyName(key);
                writer.WriteStringValue(value.ToString());
            }

            if (logEvent.Exception is not null)
            {
                writer.WriteString("exception", Logger.FormatException(logEvent.Exception));
            }

            writer.WriteEndObject();
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            return null;
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class BufferedEntry
    {
        public string Level { get; init; } = LogEventLevel.Information.ToString();
        public string Message { get; init; } = string.Empty;
        public DateTimeOffset Timestamp { get; init; }
        public string? Properties { get; init; }
    }
}

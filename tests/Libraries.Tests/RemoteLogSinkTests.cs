/*
 * Checks that the remote log sink holds events until it is given an HTTP client. Once given one,
 * it posts the buffered warnings as one JSON batch. A local HTTP listener stands in for the log
 * server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using MidaRel.Logging;
using Serilog;

namespace Libraries.Tests;

public class RemoteLogSinkTests
{
    [Fact]
    public async Task SendsTheBufferedBatchOnceConfigured()
    {
        // Binding to port 0 picks a free port, which is released for the HTTP listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        using var sink = new RemoteLogSink("tests");
        using (var log = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger())
        {
            log.Information("below the sink's Warning minimum");
            log.Warning("disk {Drive} low", "C");
        }

        // The wait is started before Configure, which is what sends the batch.
        var request = listener.GetContextAsync();
        sink.Configure(_ => Task.FromResult(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") }));
        // Fails after ten seconds instead of hanging if nothing is posted.
        var context = await request.WaitAsync(TimeSpan.FromSeconds(10));
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.Close();

        Assert.Equal("/api/logs/submit", context.Request.Url!.AbsolutePath);
        using var json = JsonDocument.Parse(body);
        Assert.Equal("tests", json.RootElement.GetProperty("source").GetString());
        var entry = Assert.Single(json.RootElement.GetProperty("entries").EnumerateArray());
        Assert.Equal("Warning", entry.GetProperty("level").GetString());
        // The string property is rendered with quotes in the message.
        Assert.Equal("disk \"C\" low", entry.GetProperty("message").GetString());
    }
}

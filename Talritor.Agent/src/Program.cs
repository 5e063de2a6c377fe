/*
 * Main picks a mode from command-line flags. The model commands, the hello status and probe, and
 * the MCP phone server each run once and return. Otherwise it runs a bridge that speaks JSON
 * lines, either over stdio or over a per-user named pipe. Each incoming line is a request with
 * method, params and id; Controller.Handle produces the result, and the reply carries the same id.
 * Notifications raised by the controller go to every connected client, and all output passes
 * through one shared semaphore.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Talritor.Bridge.Agent;

static class Program
{
    public static async Task Main(string[] args)
    {
        // 独立模型命令，不启动 Bridge 主通道，供对话页直接执行。
        if (args.Contains("--model-presets") || args.Contains("--model-call"))
        {
            // UTF8Encoding(false) emits no byte order mark, so the first byte on stdout is already
            // model output.
            var utf8 = new System.Text.UTF8Encoding(false);
            Console.OutputEncoding = utf8;
            Console.InputEncoding = utf8;
            await ModelGateway.Run(args.Contains("--model-presets"));
            return;
        }
        if (args.Contains("--hello-status"))
        {
            // Uses default serializer options, so the property name stays exactly "available".
            Console.WriteLine(JsonSerializer.Serialize(new { available = Hello.Available() }));
            return;
        }
        if (args.Contains("--hello-probe"))
        {
            try
            {
                var state = new LocalState();
                // A fresh GUID makes each probe sign different text; any failure is reported as
                // ok=false with exit code 1.
                await Hello.Sign(state.Settings.DeviceId, "AicgLinks local diagnostic " + Guid.NewGuid());
                Console.WriteLine(JsonSerializer.Serialize(new { ok = true }));
            }
            catch (Exception exception)
            {
                Console.WriteLine(JsonSerializer.Serialize(new { ok = false, error = exception.Message }));
                Environment.ExitCode = 1;
            }
            return;
        }
        // 内置 MCP：让任何 AI 工具直接调这台手机（见 McpPhone.cs）。
        if (args.Contains("--mcp-phone"))
        {
            Console.InputEncoding = new System.Text.UTF8Encoding(false);
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            await McpPhone.Run();
            return;
        }
        // Web defaults give camelCase property names on output and case-insensitive matching on
        // input.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Keyed by the per-connection serial, so the controller's broadcast reaches exactly the
        // clients still registered here.
        var clients = new ConcurrentDictionary<int, StreamWriter>();
        // One gate for all clients: a reply and a broadcast can never interleave their bytes
        // within one line.
        var outputGate = new SemaphoreSlim(1, 1);
        var serial = 0;
        // 通知广播：当前所有已连接客户端。
        var controller = new Controller((method, p) =>
        {
            // Fire-and-forget; notifications carry no id, which is how clients tell them from
            // replies.
            foreach (var writer in clients.Values)
                _ = Write(writer, new { method, @params = p });
        });
        var pipeName = "TalritorCodexBridge." + Environment.UserName;
        async Task Write(StreamWriter writer, object message)
        {
            await outputGate.WaitAsync();
            // A client that has gone away raises IOException, which is swallowed so that one dead
            // client does not fault the sender.
            try { await writer.WriteLineAsync(JsonSerializer.Serialize(message, json)); await writer.FlushAsync(); }
            catch (IOException) { }
            finally { outputGate.Release(); }
        }
        async Task Serve(Stream stream)
        {
            // Interlocked keeps the ids unique when several connections start at the same moment.
            var id = Interlocked.Increment(ref serial);
            // leaveOpen is true, so disposing the reader and writer leaves the stream itself to
            // the caller.
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, false, 4096, true);
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 4096, true) { AutoFlush = true };
            clients[id] = writer;
            var requests = new List<Task>();
            try
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    // A line over 12 × 1024 × 1024 = 12,582,912 characters ends the whole
                    // connection instead of being skipped.
                    if (line.Length > 12 * 1024 * 1024) break;
                    JsonElement request;
                    // Unparseable lines get no reply, since no id can be read from them.
                    try { request = JsonSerializer.Deserialize<JsonElement>(line, json); }
                    catch (JsonException) { continue; }
                    // Each request runs on its own task, so replies can come back out of request
                    // order; clients must match them by id. Those still running when the input
                    // ends are awaited, so their replies are written before the writer goes.
                    requests.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // A missing method throws into the catch below and becomes an error
                            // reply.
                            var method = request.GetProperty("method").GetString()!;
                            // Handlers always receive an object, even when the request omits
                            // params.
                            var messageParams = request.TryGetProperty("params", out var p)
                                ? p
                                : JsonSerializer.SerializeToElement(new { });
                            var result = await controller.Handle(method, messageParams);
                            await Write(writer, new { id = request.GetProperty("id"), result });
                        }
                        catch (Exception exception)
                        {
                            // Without an id the error reply uses 0; cancellation gets a fixed
                            // message, and any other exception sends its own message.
                            await Write(writer, new { id = request.TryGetProperty("id", out var requestId) ? requestId : JsonSerializer.SerializeToElement(0), error = new { message = exception is OperationCanceledException ? "操作已取消。" : exception.Message } });
                        }
                    }));
                }
            }
            finally
            {
                // Removed first so broadcasts stop targeting this writer, while in-flight replies
                // can still use it.
                clients.TryRemove(id, out _);
                await Task.WhenAll(requests);
            }
        }
        if (args.Contains("--stdio"))
        {
            // 嵌入用法（模型远端工具）：单连接、stdio，不起 Pipe、不开
            // 守护互斥，进程生命周期交给调用方。
            using var input = Console.OpenStandardInput();
            using var output = Console.OpenStandardOutput();
            // Stdin and stdout are joined into one stream, so Serve runs unchanged.
            await Serve(new DuplexStream(input, output));
            return;
        }
        // The Local\ prefix scopes the mutex to this session; if another bridge already holds it,
        // this process exits quietly.
        using var instance = new Mutex(true, @"Local\TalritorCodexBridge." + Environment.UserName, out var owned);
        if (!owned) return;
        while (true)
        {
            // Up to 10 server instances can exist at once; CurrentUserOnly keeps other accounts
            // off the pipe.
            // With all 10 taken the constructor throws; the loop waits for a client to leave.
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 10,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (IOException) { await Task.Delay(1000); continue; }
            await pipe.WaitForConnectionAsync();
            // Each client is served on its own task, so the loop at once offers a new pipe
            // instance; the pipe is disposed only after Serve has awaited its pending requests.
            _ = Task.Run(async () => { try { await Serve(pipe); } finally { await pipe.DisposeAsync(); } });
        }
    }
}

/// <summary>
/// Sends reads to one stream and writes to another; length, position and seeking throw
/// NotSupportedException.
/// </summary>
sealed class DuplexStream : Stream
{
    private Stream source, sink;
    public DuplexStream(Stream input, Stream output) { source = input; sink = output; }
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => source.ReadAsync(buffer, offset, count, ct);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => source.ReadAsync(buffer, ct);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => sink.WriteAsync(buffer, offset, count, ct);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => sink.WriteAsync(buffer, ct);
    public override Task FlushAsync(CancellationToken ct) => sink.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => sink.Flush();
    public override int Read(byte[] buffer, int offset, int count) => source.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => sink.Write(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

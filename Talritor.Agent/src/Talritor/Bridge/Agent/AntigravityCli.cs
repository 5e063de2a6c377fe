/*
 * Runs an external command-line agent as a child process and turns its output into model lists and
 * chat replies. List and Exchange both go through Run. Run finds the executable and starts it in a
 * fixed subfolder of the state directory. It writes optional JSON to standard input and collects
 * size-capped standard output under a timeout. Exchange reads that output as one JSON event per
 * line, records the model from an init event, and checks the first result event before returning a
 * Reply. Ask only wraps a brief in a fixed instruction prompt.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Talritor.Bridge.Agent;

internal sealed partial class AntigravityCli
{
    private string stateDirectory;
    /// <summary>
    /// Passed verbatim as the --settings argument on every Exchange call.
    /// </summary>
    private const string SessionSettings = "{\"toolPermission\":\"strict\",\"allowNonWorkspaceAccess\":false}";

    public AntigravityCli(string stateDirectory)
    {
        this.stateDirectory = stateDirectory;
    }

    /// <summary>
    /// Checks the user-profile path first, then the local application data path, and throws if
    /// neither file exists. Run calls this every time, so an install made later is found without
    /// restarting.
    /// </summary>
    private static string FindExecutable()
    {
        string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "bin", "agy.exe");
        if (File.Exists(executable)) return executable;

        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "agy", "bin", "agy.exe");
        if (File.Exists(local)) return local;

        throw new InvalidOperationException("这台电脑没有安装 Antigravity CLI。");
    }

    /// <summary>
    /// A leading hyphen is rejected, so a model id cannot be read as a CLI option. Because the
    /// pattern is anchored with \z, a trailing newline also fails the match.
    /// </summary>
    [GeneratedRegex(@"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,127}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ModelId();

    /// <summary>
    /// Expects lines of id, a tab, then a display name. For example, "model-a\tModel A\r" becomes
    /// ["model-a", "Model A"] once the \r is trimmed. Split with a limit of 2 leaves any later tab
    /// inside the name, and the control-character check then rejects that line. For duplicate ids,
    /// TryAdd keeps the first name.
    /// </summary>
    internal async Task<ModelGateway.ListedModel[]> List(CancellationToken cancellation = default)
    {
        string output = await Run(["models"], null, TimeSpan.FromSeconds(20), cancellation);
        Dictionary<string, ModelGateway.ListedModel> models = new(StringComparer.Ordinal);

        foreach (string line in output.Split('\n')) {
            string[] columns = line.TrimEnd('\r').Split('\t', 2);
            if (columns.Length == 2 &&
                ModelId().IsMatch(columns[0]) &&
                columns[1].Length is >= 1 and <= 128 &&
                !columns[1].Any(char.IsControl)) {
                models.TryAdd(columns[0], new(columns[0], columns[1]));
            }
        }

        return models.Count > 0
            ? [.. models.Values]
            : throw new InvalidOperationException("Antigravity 没有返回可用模型。请在本机 Antigravity 中检查登录和模型权限。");
    }

    /// <summary>
    /// The brief is appended unchanged after the fixed instructions. A null conversation starts a
    /// new conversation.
    /// </summary>
    internal Task<Reply> Ask(string model, string brief, string? conversation, CancellationToken cancellation)
    {
        string prompt = "You are in a user-approved text exchange with Codex. Reply with your analysis and, if needed, a specific follow-up question for Codex. Do not call tools, access files, run commands, or delegate. The following is the complete message Codex sent:\n\n" + brief;

        return Exchange(model, prompt, conversation, cancellation);
    }

    internal async Task<Reply> Exchange(string model, string prompt, string? conversation, CancellationToken cancellation)
    {
        // Both values end up on the command line. A conversation must parse as a GUID.
        if (!ModelId().IsMatch(model) || conversation is not null && !Guid.TryParse(conversation, out _)) {
            throw new InvalidOperationException("Invalid Antigravity model or conversation.");
        }
        List<string> args = [
            "--model", model,
            "--mode", "plan",
            "--sandbox",
            "--settings", SessionSettings,
            "--disable-slash-commands", "--print-timeout", "60s", "--input-format", "stream-json", "--output-format", "stream-json"
        ];
        // Without this argument the CLI starts a new conversation, and its id comes back in the
        // result event.
        if (conversation is not null) args.AddRange(["--conversation", conversation]);

        string input = JsonSerializer.Serialize(new {
            type = "user",
            message = new { content = prompt }
        });
        string output = await Run(args, input, TimeSpan.FromSeconds(70), cancellation);
        string? actualModel = null;

        // Each non-empty line must be a complete JSON document. A line that is not valid JSON
        // makes Parse throw instead of being skipped.
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
            using JsonDocument document = JsonDocument.Parse(line);
            string? type = StringField(document.RootElement, "event");
            // GetProperty throws if an init event has no init object. The model recorded here must
            // equal the requested model when the result event arrives.
            if (type == "init") actualModel = StringField(document.RootElement.GetProperty("init"), "model");

            if (type != "result") continue;

            JsonElement result = document.RootElement.GetProperty("result");
            string? id = StringField(result, "conversation_id");
            string? reply = StringField(result, "response");

            // Only the first result event counts. It must follow an init naming exactly the
            // requested model and report SUCCESS. Its conversation id must be a GUID, and must
            // match the given conversation when one was passed. Its response must not be blank.
            // Any failed check breaks out to the generic error.
            if (
                actualModel != model ||
                StringField(result, "status") != "SUCCESS" ||
                !Guid.TryParse(id, out _) ||
                conversation is not null && id != conversation ||
                string.IsNullOrWhiteSpace(reply)
            ) {
                break;
            }

            // A missing usage object throws. Individual counts become null when they are missing,
            // non-integer or negative.
            JsonElement usage = result.GetProperty("usage");
            return new Reply(id!, reply, Count(usage, "input_tokens"), Count(usage, "output_tokens"));
        }

        throw new InvalidOperationException("Antigravity 没有返回有效回复。请检查所选模型和帐户权限后重试。");
    }

    private async Task<string> Run(IEnumerable<string> arguments, string? input, TimeSpan timeout, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // CreateDirectory returns the existing folder if there is one, so every call shares this
        // working directory.
        string workingDirectory = Directory.CreateDirectory(Path.Combine(stateDirectory, "antigravity-conversations")).FullName;
        ProcessStartInfo startInfo = new(FindExecutable()) {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8
        };

        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start Antigravity CLI.");

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One token covers both caller cancellation and the timeout. When it fires, the whole
        // process tree is killed, which ends the pending reads.
        linked.CancelAfter(timeout);
        using CancellationTokenRegistration _ = linked.Token.Register(() => {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        });

        // Standard error is drained and discarded so the child cannot stall on a full pipe.
        Task diagnosticCopy = process.StandardError.BaseStream.CopyToAsync(Stream.Null, linked.Token);
        Task<string> output = ReadOutput(process.StandardOutput, linked.Token);

        try {
            try {
                if (input is not null) await process.StandardInput.WriteLineAsync(input.AsMemory(), linked.Token);
                // Standard input is closed even when there is no input, so the CLI sees end of
                // input.
                process.StandardInput.Close();
                string text = await output;
                await Task.WhenAll(diagnosticCopy, process.WaitForExitAsync(linked.Token));
                // A kill can end the streams and the process without any await throwing, so
                // cancellation is checked again here.
                linked.Token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new InvalidOperationException("Antigravity CLI 调用失败。请检查本机登录状态和所选模型的权限。");
                return text;
            } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                throw new InvalidOperationException("Antigravity CLI 请求超时。");
            }
        } finally {
            // This runs on every exit path, including errors and oversized output. It kills the
            // child, waits up to one second for it to exit, then awaits both readers. Because
            // linked is already cancelled, their exceptions are always swallowed here.
            linked.Cancel();
            using CancellationTokenSource kill = new(TimeSpan.FromSeconds(1));
            try {
                await process.WaitForExitAsync(kill.Token);
            } catch (OperationCanceledException) when (kill.IsCancellationRequested) {
            }
            try {
                await Task.WhenAll(output, diagnosticCopy);
            } catch (Exception) when (linked.IsCancellationRequested) {
            }
        }
    }

    private static async Task<string> ReadOutput(StreamReader reader, CancellationToken cancellation)
    {
        StringBuilder output = new();
        char[] buffer = new char[8192];
        while (await reader.ReadAsync(buffer.AsMemory(), cancellation) is > 0 and var count) {
            // The cap is 512 * 1024 = 524,288 characters. A chunk that would exceed it throws
            // before it is appended.
            if (output.Length + count > 512 * 1024) throw new InvalidOperationException("Antigravity CLI response is too large.");
            output.Append(buffer, 0, count);
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or a non-string value, so comparisons
    /// against expected strings simply fail.
    /// </summary>
    private static string? StringField(JsonElement value, string property)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out JsonElement item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    private static long? Count(JsonElement value, string property)
        => value.TryGetProperty(property, out JsonElement item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long count) && count >= 0 ? count : null;

    internal sealed record Reply(string ConversationId, string Text, long? InputTokens, long? OutputTokens);

}

// Stand-in for the Antigravity CLI (agy.exe), the host program the agent runs from
// $HOME/.gemini/bin/agy.exe. `models` prints its models as id<TAB>name lines. An exchange
// (--model M --input-format stream-json --output-format stream-json [--conversation ID]) reads the
// user line from stdin and prints an init event with the model and a result event with the
// conversation id, a response made from the prompt and the conversation's earlier turns, and token
// counts. Conversations are kept as JSON files in the working directory.
using System.Text.Json;

(string Id, string Name)[] models = [("agy-swift", "Agy Swift"), ("agy-deep", "Agy Deep")];

if (args is ["models"])
{
    foreach (var (id, name) in models) Console.WriteLine(id + "\t" + name);
    return 0;
}

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var model = Option("--model");
if (Option("--input-format") != "stream-json" || Option("--output-format") != "stream-json")
    return Fail("only stream-json input and output are supported");
if (!models.Any(m => m.Id == model)) return Fail("unknown model: " + model);

string? prompt = null;
while (Console.In.ReadLine() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    using var input = JsonDocument.Parse(line);
    if (input.RootElement.GetProperty("type").GetString() == "user")
        prompt = input.RootElement.GetProperty("message").GetProperty("content").GetString();
}
if (string.IsNullOrWhiteSpace(prompt)) return Fail("no user message on stdin");

var conversation = Option("--conversation") ?? Guid.NewGuid().ToString();
if (!Guid.TryParse(conversation, out _)) return Fail("invalid conversation id");
var file = Path.Combine(Directory.GetCurrentDirectory(), conversation + ".json");
List<string[]> turns = [];
if (Option("--conversation") is not null)
{
    if (!File.Exists(file)) return Fail("conversation not found: " + conversation);
    turns = JsonSerializer.Deserialize<List<string[]>>(File.ReadAllText(file))!;
}

var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
var response = $"{model}, turn {turns.Count + 1}: read {words} words. On \"{Clip(Message(prompt), 600)}\"";
if (turns.Count > 0) response += $" (after \"{Clip(Message(turns[^1][0]), 200)}\")";
response += ".";
turns.Add([prompt, response]);
File.WriteAllText(file, JsonSerializer.Serialize(turns));

var read = turns.Sum(t => t[0].Length) + turns.SkipLast(1).Sum(t => t[1].Length);
Console.WriteLine(JsonSerializer.Serialize(new { @event = "init", init = new { model } }));
Console.WriteLine(JsonSerializer.Serialize(new
{
    @event = "result",
    result = new
    {
        status = "SUCCESS",
        conversation_id = conversation,
        response,
        usage = new { input_tokens = (read + 3) / 4, output_tokens = (response.Length + 3) / 4 }
    }
}));
return 0;

// The message is the prompt's last paragraph; whatever precedes it is the caller's instruction.
static string Message(string prompt) => prompt.Trim()[(prompt.Trim().LastIndexOf("\n\n", StringComparison.Ordinal) + 1)..].Trim();

static string Clip(string text, int length) => text.Length <= length ? text : text[..length] + "...";

static int Fail(string error)
{
    Console.Error.WriteLine("agy: " + error);
    return 1;
}

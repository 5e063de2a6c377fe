using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class ModelCallTests
{
    static object System(string content) => new { role = "system", content };
    static object User(string content) => new { role = "user", content };

    /// <summary>
    /// The endpoint defaults to the relay's path for the protocol; keyEnvironment names the
    /// environment variable that holds the API key, not the key itself.
    /// </summary>
    static object Request(string protocol, object[] messages, string? endpoint = null, int maxTokens = 1024) => new
    {
        protocol, endpoint = endpoint ?? Services.Relay + (protocol == "messages" ? "/v1/messages" : "/v1/chat/completions"),
        keyEnvironment = "STAND_IN_KEY", model = "stand-in-small", messages, maxTokens
    };

    /// <summary>Runs the program's --model-call with one request line, as the chat page does.</summary>
    static async Task<(int ExitCode, JsonElement Output)> ModelCall(object request, string key = Services.ModelKey)
    {
        using var sandbox = new Sandbox().UseServices();
        // Sets that variable in the child's environment; an empty value gives the not-configured
        // refusal below.
        sandbox.Environment["STAND_IN_KEY"] = key;
        using var process = sandbox.Start(Sandbox.AgentPath, "--model-call");
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request));
        // Closing standard input marks the end of the request for the child.
        process.StandardInput.Close();
        // Reads all of standard output before waiting for exit, so the child cannot block on a
        // full pipe.
        var output = JsonDocument.Parse(await process.StandardOutput.ReadToEndAsync()).RootElement;
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    [Theory]
    [InlineData("completions")]
    [InlineData("messages")]
    public async Task ModelCallAnswersInEitherProtocol(string protocol)
    {
        var (exitCode, output) = await ModelCall(Request(protocol, [System("Answer briefly."), User("What is the time?")]));
        Assert.Equal(0, exitCode);
        Assert.Equal(("stand-in-small", "You said: What is the time?"), (output.GetProperty("model").GetString(), output.GetProperty("text").GetString()));
        var usage = output.GetProperty("usage");
        Assert.Equal((6, 6), (usage.GetProperty("inputTokens").GetInt32(), usage.GetProperty("outputTokens").GetInt32()));
    }

    [Fact]
    public async Task ModelCallSendsTheTokenLimitUnderTheProtocolsName()
    {
        var (_, output) = await ModelCall(Request("completions", [User("one two three")], maxTokens: 2));
        Assert.Equal(("You said:", 2), (output.GetProperty("text").GetString(), output.GetProperty("usage").GetProperty("outputTokens").GetInt32()));
    }

    [Theory]
    [InlineData("no user message", "Supply a model and valid text messages (including a user message).")]
    [InlineData("plain http", "Supply an HTTPS endpoint and a supported protocol.")]
    [InlineData("no key", "API key is not configured.")]
    [InlineData("system after the chat", "Messages requires system instructions before the chat messages.")]
    [InlineData("wrong key", "Provider returned HTTP 401.")]
    public async Task ModelCallRefusesWithItsMessageAndExitCode1(string mistake, string message)
    {
        // Each case breaks one rule; the default arm is the wrong key, which reaches the provider
        // and comes back as its HTTP 401.
        var (exitCode, output) = mistake switch
        {
            "no user message" => await ModelCall(Request("completions", [System("Answer briefly.")])),
            "plain http" => await ModelCall(Request("completions", [User("Hello")], "http://127.0.0.1/v1/chat/completions")),
            "no key" => await ModelCall(Request("messages", [User("Hello")]), key: ""),
            "system after the chat" => await ModelCall(Request("messages", [User("Hello"), System("Answer briefly.")])),
            _ => await ModelCall(Request("completions", [User("Hello")]), key: "not the key")
        };
        // Every refusal exits with 1 and prints an object whose message is compared.
        Assert.Equal((1, message), (exitCode, output.GetProperty("message").GetString()));
    }
}

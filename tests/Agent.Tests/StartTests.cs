/*
 * Starts the agent in a throwaway sandbox and checks that the status request is answered over
 * stdio, over the named pipe, and by a client that closes its input early. It also checks that
 * unknown methods are refused. The pipe case also checks that the agent keeps answering its first
 * client once every pipe instance is taken. The theory checks that two command-line flags each
 * print JSON and exit with code 0.
 */
using System.IO.Pipes;
using System.Text.Json;
using Agent.Tests.Harness;

namespace Agent.Tests;

public class StartTests
{
    [Fact]
    public async Task StatusAnswersOverStdioAndOverThePipe()
    {
        using var sandbox = new Sandbox();
        await using (var agent = AgentProcess.Stdio(sandbox))
        {
            var status = await agent.Call("status");
            Assert.Equal("0.2.26", status.GetProperty("version").GetString());
            Assert.False(status.GetProperty("local").GetProperty("unlocked").GetBoolean());
            Assert.Equal("https://relay.example", status.GetProperty("settings").GetProperty("relay").GetString());
            Assert.Equal("不支持的操作。", await agent.Refused("no.such.method"));
        }
        // A client that closes its input right after its request still gets the answer.
        using (var process = sandbox.Start(Sandbox.AgentPath, "--stdio"))
        {
            await process.StandardInput.WriteLineAsync("{\"id\":1,\"method\":\"status\"}");
            // Closing input ends the stream, so the read below completes only once the agent has
            // written its answer and closed its output.
            process.StandardInput.Close();
            Assert.Contains("\"version\":\"0.2.26\"", await process.StandardOutput.ReadToEndAsync());
        }
        await using (var agent = await AgentProcess.Pipe(sandbox))
        {
            var status = await agent.Call("status");
            Assert.Equal(agent.ProcessId, status.GetProperty("processId").GetInt32());
            Assert.Equal("host", status.GetProperty("settings").GetProperty("deviceRole").GetString());
            // With all ten pipe instances in use the agent keeps serving those it has.
            var others = new List<NamedPipeClientStream>();
            // Nine more clients plus the harness's own connection make ten.
            for (var i = 0; i < 9; i++)
            {
                // The pipe name carries the user name, and CurrentUserOnly limits the connection
                // to pipes of the same user.
                others.Add(new NamedPipeClientStream(".", "TalritorCodexBridge." + Environment.UserName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly));
                await others[^1].ConnectAsync(5000);
            }
            // Gives the agent time to take the extra connections before the first client is
            // checked again.
            await Task.Delay(1000);
            Assert.Equal(agent.ProcessId, (await agent.Call("status")).GetProperty("processId").GetInt32());
            foreach (var other in others) await other.DisposeAsync();
        }
    }

    [Theory]
    [InlineData("--model-presets")]
    [InlineData("--hello-status")]
    public async Task CommandLineFlagsPrintTheirAnswer(string flag)
    {
        using var sandbox = new Sandbox();
        using var process = sandbox.Start(Sandbox.AgentPath, flag);
        // Output is read to its end before waiting for exit, so the process cannot stall on a full
        // output pipe.
        var output = JsonDocument.Parse(await process.StandardOutput.ReadToEndAsync()).RootElement;
        await process.WaitForExitAsync();
        // The hello-status flag prints an object, while model-presets prints an array that must
        // hold the claude preset using the messages protocol.
        if (flag == "--hello-status") Assert.False(output.GetProperty("available").GetBoolean());
        else Assert.Contains(output.EnumerateArray(), x => x.GetProperty("id").GetString() == "claude" && x.GetProperty("protocol").GetString() == "messages");
        Assert.Equal(0, process.ExitCode);
    }
}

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
        await using (var agent = await AgentProcess.Pipe(sandbox))
        {
            var status = await agent.Call("status");
            Assert.Equal(agent.ProcessId, status.GetProperty("processId").GetInt32());
            Assert.Equal("host", status.GetProperty("settings").GetProperty("deviceRole").GetString());
        }
    }

    [Theory]
    [InlineData("--model-presets")]
    [InlineData("--hello-status")]
    public async Task CommandLineFlagsPrintTheirAnswer(string flag)
    {
        using var sandbox = new Sandbox();
        using var process = sandbox.Start(Sandbox.AgentPath, flag);
        var output = JsonDocument.Parse(await process.StandardOutput.ReadToEndAsync()).RootElement;
        await process.WaitForExitAsync();
        if (flag == "--hello-status") Assert.False(output.GetProperty("available").GetBoolean());
        else Assert.Contains(output.EnumerateArray(), x => x.GetProperty("id").GetString() == "claude" && x.GetProperty("protocol").GetString() == "messages");
        Assert.Equal(0, process.ExitCode);
    }
}

using System.Text.Json.Nodes;
using Agent.Tests.Harness;
using Talritor.Bridge.Agent;

namespace Agent.Tests;

public class FilesTests
{
    [Fact]
    public async Task ChatInputRefusesWhatItsLimitsExcludeAndWritesNothing()
    {
        using var sandbox = new Sandbox();
        var directory = Path.Combine(sandbox.State, "attachments");
        static JsonObject File(int size, string mime = "text/plain") => new() { ["name"] = "a.txt", ["mime"] = mime, ["contentBase64"] = Convert.ToBase64String(new byte[size]) };
        async Task<string> Refused(string text, params JsonObject[] attachments) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => ChatInput.Build(new JsonObject { ["text"] = text, ["attachments"] = attachments.Length > 0 ? new JsonArray(attachments) : null }, directory))).Message;
        const string sizes = "附件不能为空，单个上限 6 MiB，总计上限 8 MiB。";
        Assert.Equal("消息不能超过 64000 字符。", await Refused(new string('x', 64_001)));
        Assert.Equal("请输入消息或添加附件。", await Refused(" \n"));
        Assert.Equal("每条消息最多 8 个附件。", await Refused("", [.. Enumerable.Range(0, 9).Select(_ => File(1))]));
        Assert.Equal(sizes, await Refused("", File(0)));
        Assert.Equal("单个附件上限 6 MiB。", await Refused("", File(ChatInput.MaxFile + 1)));
        Assert.Equal(sizes, await Refused("", File(1), File(ChatInput.MaxFile), File(ChatInput.MaxTotal - ChatInput.MaxFile)));
        Assert.Equal("附件编码无效。", await Refused("", new JsonObject { ["contentBase64"] = "not base64" }));
        Assert.Equal("图片格式无效，支持 PNG、JPEG、GIF、WebP。", await Refused("", File(1), File(16, "image/png")));
        Assert.False(Directory.Exists(directory));
    }
}

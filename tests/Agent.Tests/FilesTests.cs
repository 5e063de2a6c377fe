/*
 * Checks the agent's file and chat-input commands against a sandbox workspace: chunked reads with
 * a whole-file SHA-256, writes guarded by that hash and backed up first, path rules that keep
 * requests inside the workspace and away from links, attachments stored under their content hash,
 * saved guidance, and the limits ChatInput.Build enforces. Most tests go through a running agent;
 * the last calls ChatInput.Build directly, and checks that a refused input never creates the
 * attachment directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Tests.Harness;
using Talritor.Bridge.Agent;

namespace Agent.Tests;

public class FilesTests
{
    [Fact]
    public async Task FilesListReadInChunksAndWriteWithTheReadHash()
    {
        using var sandbox = new Sandbox();
        // 200 KiB of random bytes, more than one read returns.
        var content = RandomNumberGenerator.GetBytes(200 * 1024);
        var file = Path.Combine(sandbox.Workspace, "src", "big.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
        await using var agent = await Services.Unlocked(sandbox);

        var list = await agent.Call("files.list", new { path = "src" });
        Assert.Equal(content.Length, Assert.Single(list.GetProperty("entries").EnumerateArray(), x => x.GetProperty("name").GetString() == "big.bin").GetProperty("size").GetInt64());
        var first = await agent.Call("files.read", new { path = "src/big.bin" });
        // The first read stops at 128 KiB; the second starts there and returns the remaining 72
        // KiB, so its nextOffset is 204800, the file length.
        Assert.Equal(128 * 1024, first.GetProperty("nextOffset").GetInt64());
        var second = await agent.Call("files.read", new { path = "src/big.bin", offset = first.GetProperty("nextOffset").GetInt64() });
        Assert.Equal(content.Length, second.GetProperty("nextOffset").GetInt64());
        Assert.Equal(content, (byte[])[.. Convert.FromBase64String(first.GetProperty("dataBase64").GetString()!), .. Convert.FromBase64String(second.GetProperty("dataBase64").GetString()!)]);
        var hash = first.GetProperty("sha256").GetString()!;
        // The hash covers the whole file, in lower-case hex, even though the first read returned
        // only part of it.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(content)), hash);

        var edit = new { path = "src/big.bin", contentBase64 = Convert.ToBase64String("edited"u8), expectedSha256 = hash };
        var written = await agent.Call("files.write", edit);
        Assert.Equal("edited", File.ReadAllText(file));
        // The backup name is relative to the file's directory, and the backup holds the original
        // bytes.
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(sandbox.Workspace, "src", written.GetProperty("backup").GetString()!)));
        // The same edit again is refused, since its expected hash names the content it replaced.
        Assert.Equal("文件已变化，请重新读取后再编辑。", await agent.Refused("files.write", edit));
        // A path with no existing file is refused: writes only replace files already read.
        Assert.Equal("仅可编辑现有文件，请先读取。", await agent.Refused("files.write", edit with { path = "src/new.txt" }));
    }

    [Fact]
    public async Task PathInWorkspaceKeepsToTheWorkspaceAndRefusesLinks()
    {
        using var sandbox = new Sandbox();
        // A sibling directory whose path is the workspace path plus "2", so the refusal for
        // reaching it by "../" shows a shared name prefix does not count as inside.
        var outside = Directory.CreateDirectory(sandbox.Workspace + "2").FullName;
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "secret");
        File.WriteAllText(Path.Combine(sandbox.Workspace, "inside.txt"), "inside");
        Directory.CreateSymbolicLink(Path.Combine(sandbox.Workspace, "link"), outside);
        await using var agent = await Services.Unlocked(sandbox);

        // "sub" need not exist; the ".." is resolved within the workspace.
        Assert.Equal("inside", Encoding.UTF8.GetString(Convert.FromBase64String((await agent.Call("files.read", new { path = "sub/../inside.txt" })).GetProperty("dataBase64").GetString()!)));
        // Listing the workspace shows only inside.txt, so the link is left out.
        Assert.Equal(["inside.txt"], (await agent.Call("files.list", new { path = "" })).GetProperty("entries").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        // An absolute path, a name with a colon and one with a NUL are refused as not
        // project-relative.
        foreach (var path in new[] { Path.Combine(outside, "secret.txt"), "a:b", "x\0" })
            Assert.Equal("需要项目内相对路径。", await agent.Refused("files.read", new { path }));
        // Climbing out with "../" gets a different refusal from the absolute path.
        Assert.Equal("路径超出工作目录。", await agent.Refused("files.read", new { path = "../" + Path.GetFileName(outside) + "/secret.txt" }));
        // Reading through the link and listing the link itself are both refused, though the target
        // exists.
        Assert.Equal("不允许通过链接访问目录外文件。", await agent.Refused("files.read", new { path = "link/secret.txt" }));
        Assert.Equal("不允许通过链接访问目录外文件。", await agent.Refused("files.list", new { path = "link" }));
        await agent.Call("configure", new { workspace = Path.Combine(sandbox.Workspace, "link") });
        // The test unlocks again after reconfiguring before it lists.
        await agent.Call("unlock", new { password = Services.Password });
        // Once the workspace itself is the link, even listing its root is refused.
        Assert.Equal("工作目录不能是链接。", await agent.Refused("files.list", new { path = "" }));
    }

    [Fact]
    public async Task AttachmentsReachTheTurnAndTheImageReadsBack()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        // These bytes are sent as an image, and their SHA-256 forms the attachment id checked
        // below.
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82];
        var threadId = await agent.NewThread();
        // The image is named shot.txt, and the markdown's name carries a Windows directory.
        await agent.Rpc("turn/start", new { threadId, text = "see attached", attachments = new[]
        {
            new { name = "shot.txt", mime = "image/png", contentBase64 = Convert.ToBase64String(png) },
            new { name = "C:\\notes\\todo.md", mime = "text/markdown", contentBase64 = Convert.ToBase64String("- one"u8) }
        } });

        var items = await agent.Rpc("thread/items/list", new { threadId });
        var input = items.GetProperty("data").EnumerateArray().Single(x => x.GetProperty("type").GetString() == "userMessage").GetProperty("content").EnumerateArray().ToArray();
        var id = Convert.ToHexStringLower(SHA256.HashData(png)) + ".png";
        // The message becomes two text parts, the image as a local file path, then a text part
        // describing the markdown file.
        Assert.Equal(["text", "text", "localImage", "text"], input.Select(x => x.GetProperty("type").GetString()));
        // The stored image's name comes from its hash, and ".png" from its mime type, not from
        // shot.txt.
        Assert.Equal(Path.Combine(sandbox.State, "attachments", id), input[2].GetProperty("path").GetString());
        // Only the file name survives from the Windows path.
        Assert.Contains("\"name\":\"todo.md\"", input[3].GetProperty("text").GetString());
        Assert.True(File.Exists(Path.Combine(sandbox.State, "attachments", Convert.ToHexStringLower(SHA256.HashData("- one"u8)) + ".md")));
        Assert.Equal(png, Convert.FromBase64String((await agent.Call("attachments.read", new { id })).GetProperty("dataBase64").GetString()!));
        // An id with 63 hex digits instead of 64 is refused, and so is the real hash with another
        // extension.
        Assert.Equal("Invalid attachment ID.", await agent.Refused("attachments.read", new { id = id[..63] + ".png" }));
        Assert.Equal("Invalid attachment ID.", await agent.Refused("attachments.read", new { id = Path.ChangeExtension(id, ".md") }));
    }

    [Fact]
    public async Task GuidanceIsAppendedToThreadsStartedAfterIt()
    {
        using var sandbox = new Sandbox();
        await using var agent = await Services.Unlocked(sandbox);
        // Each call starts a new thread, so it shows the instructions as they stood when that
        // thread started.
        async Task<string> Instructions()
        {
            // The thread's rollout opens with the session's instructions as Codex received them.
            var rollout = (await agent.Rpc("thread/start")).GetProperty("thread").GetProperty("path").GetString()!;
            return JsonDocument.Parse(File.ReadLines(rollout).First()).RootElement.GetProperty("payload").GetProperty("instructions").GetString()!;
        }
        Assert.DoesNotContain("User-configured general guidance", await Instructions());
        // Saved guidance comes back trimmed of the surrounding spaces and newline.
        Assert.Equal("Answer in French.", (await agent.Call("guidance.save", new { text = "  Answer in French.\n" })).GetProperty("text").GetString());
        Assert.Equal("Answer in French.", (await agent.Call("guidance.read")).GetProperty("text").GetString());
        Assert.EndsWith("higher-priority requirements):\nAnswer in French.", await Instructions());
        // 12001 characters is one over the limit; the refusal leaves the earlier guidance in
        // place.
        Assert.Equal("Guidance must be at most 12000 characters.", await agent.Refused("guidance.save", new { text = new string('g', 12_001) }));
        Assert.Equal("Answer in French.", (await agent.Call("guidance.read")).GetProperty("text").GetString());
    }

    [Fact]
    public async Task ChatInputRefusesWhatItsLimitsExcludeAndWritesNothing()
    {
        using var sandbox = new Sandbox();
        var directory = Path.Combine(sandbox.State, "attachments");
        // Builds an attachment of size zero bytes named a.txt.
        static JsonObject File(int size, string mime = "text/plain") => new() { ["name"] = "a.txt", ["mime"] = mime, ["contentBase64"] = Convert.ToBase64String(new byte[size]) };
        // Calls ChatInput.Build without an agent, passes null attachments when none are given, and
        // returns the thrown message.
        async Task<string> Refused(string text, params JsonObject[] attachments) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => ChatInput.Build(new JsonObject { ["text"] = text, ["attachments"] = attachments.Length > 0 ? new JsonArray(attachments) : null }, directory))).Message;
        const string sizes = "附件不能为空，单个上限 6 MiB，总计上限 8 MiB。";
        Assert.Equal("消息不能超过 64000 字符。", await Refused(new string('x', 64_001)));
        Assert.Equal("请输入消息或添加附件。", await Refused(" \n"));
        // Nine attachments is one over the count limit.
        Assert.Equal("每条消息最多 8 个附件。", await Refused("", [.. Enumerable.Range(0, 9).Select(_ => File(1))]));
        Assert.Equal(sizes, await Refused("", File(0)));
        Assert.Equal("单个附件上限 6 MiB。", await Refused("", File(ChatInput.MaxFile + 1)));
        // 1 + MaxFile + (MaxTotal − MaxFile) totals MaxTotal + 1, one byte over the total although
        // each file fits alone.
        Assert.Equal(sizes, await Refused("", File(1), File(ChatInput.MaxFile), File(ChatInput.MaxTotal - ChatInput.MaxFile)));
        // An attachment whose content is not valid Base64 is refused on its encoding.
        Assert.Equal("附件编码无效。", await Refused("", new JsonObject { ["contentBase64"] = "not base64" }));
        // The first attachment is valid; the second is declared image/png but its 16 zero bytes
        // match no accepted image format.
        Assert.Equal("图片格式无效，支持 PNG、JPEG、GIF、WebP。", await Refused("", File(1), File(16, "image/png")));
        // None of the refusals above, including the one after a valid attachment, created the
        // attachment directory.
        Assert.False(Directory.Exists(directory));
    }
}

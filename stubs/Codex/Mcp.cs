// Part of the Codex app-server stand-in: calls a tool of the talritor_phone MCP server named in the
// thread's config (`mcp_servers.talritor_phone` = {command, args, env}), over MCP JSON-RPC on stdio.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace CodexStandIn;

sealed partial class Server
{
    async Task<string> Mcp(TurnRun run, string tool, JsonObject arguments, JsonObject request)
    {
        var config = run.Thread["config"]?["mcp_servers.talritor_phone"] as JsonObject
            ?? throw new RpcException("no talritor_phone MCP server in this thread's config");
        var cancel = run.Cancel.Token;
        var item = new JsonObject { ["type"] = "mcpToolCall", ["id"] = request["itemId"]!.DeepClone(), ["server"] = "talritor_phone", ["tool"] = tool, ["arguments"] = arguments.DeepClone(), ["status"] = "inProgress" };
        Item(run, item, false);
        if (tool == "phone_tool")
        {
            // Calls of phone_tool wait for the user's approval, asked as an MCP elicitation.
            var ask = Scope(run);
            ask["serverName"] = "talritor_phone";
            ask["mode"] = "form";
            ask["message"] = "Allow talritor_phone to run phone_tool with " + arguments.ToJsonString(Json) + "?";
            ask["requestedSchema"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };
            ask["_meta"] = new JsonObject { ["codex_approval_kind"] = "mcp_tool_call", ["tool_name"] = "phone_tool", ["tool_params"] = arguments.DeepClone() };
            if (Str(await Request("mcpServer/elicitation/request", ask, cancel), "action") != "accept")
            {
                item["status"] = "declined";
                Item(run, item, true);
                return tool + " declined";
            }
        }
        var info = new ProcessStartInfo(Str(config, "command"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Str(run.Thread, "cwd")
        };
        foreach (var arg in config["args"] as JsonArray ?? []) info.ArgumentList.Add(arg!.GetValue<string>());
        foreach (var (key, value) in config["env"] as JsonObject ?? []) info.Environment[key] = value?.GetValue<string>();
        // A fresh server process is started for each tool call and killed once it returns, so the
        // server keeps no state between calls; real Codex starts its configured MCP servers once
        // and reuses them.
        using var process = Process.Start(info) ?? throw new RpcException("talritor_phone did not start");
        _ = process.StandardError.ReadToEndAsync();
        var serial = 0;
        async Task<JsonNode?> Call(string method, JsonObject parameters, int seconds)
        {
            var id = ++serial;
            await process.StandardInput.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString(Json));
            await process.StandardInput.FlushAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
            while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            {
                var message = JsonNode.Parse(line) as JsonObject;
                if (message?["id"] is not JsonValue v || !v.TryGetValue<int>(out var n) || n != id || message["method"] is not null) continue;
                if (message["error"] is JsonObject e) throw new RpcException("talritor_phone: " + Str(e, "message"));
                return message["result"];
            }
            throw new RpcException("talritor_phone closed its output");
        }
        try
        {
            await Call("initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject { ["elicitation"] = new JsonObject() },
                ["clientInfo"] = new JsonObject { ["name"] = "codex-mcp-client", ["version"] = "0.1.0" }
            }, config["startup_timeout_sec"]?.GetValue<int>() ?? 20);
            await process.StandardInput.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" }.ToJsonString(Json));
            var result = await Call("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = arguments.DeepClone() }, config["tool_timeout_sec"]?.GetValue<int>() ?? 60);
            var text = string.Join("\n", (result?["content"] as JsonArray ?? []).Select(x => Str(x, "text")));
            var failed = result?["isError"]?.GetValue<bool>() == true;
            item["status"] = failed ? "failed" : "completed";
            item["result"] = result?.DeepClone();
            Item(run, item, true);
            return $"{tool} {(failed ? "failed" : "returned")}: {text}";
        }
        finally
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
        }
    }
}

/*
 * Unwraps a phone tool call into its arguments and maps its optional context string to a thread id
 * through the given lookup. Input without an arguments property is used whole with an empty thread
 * id. An unknown context, or one that maps to a blank thread id, throws.
 */
using System.Text.Json;

namespace Talritor.Bridge;

public sealed record BoundPhoneTool(JsonElement Arguments, string ThreadId);

public static class PhoneToolContext
{
    public static BoundPhoneTool Bind(JsonElement input, IReadOnlyDictionary<string, string> contexts)
    {
        if (!input.TryGetProperty("arguments", out var arguments)) return new(input.Clone(), "");
        var context = input.TryGetProperty("context", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        if (context.Length == 0) return new(arguments.Clone(), "");
        if (!contexts.TryGetValue(context, out var threadId) || string.IsNullOrWhiteSpace(threadId))
            throw new InvalidOperationException("此手机操作所属的对话已失效，请重新打开会话。");
        return new(arguments.Clone(), threadId);
    }
}

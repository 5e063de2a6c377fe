/*
 * Copies optional model and effort settings from a source JSON object to a target after checking
 * them. A missing key leaves the target unchanged, and an invalid value throws before that key is
 * written.
 */
using System.Text.Json.Nodes;

namespace Talritor.Bridge;

public static class TurnOptions
{
    static readonly HashSet<string> Efforts = new(StringComparer.Ordinal) { "none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra" };
    public static void Apply(JsonObject source, JsonObject target)
    {
        var model = source["model"];
        if (model is not null)
        {
            // The model must be a non-blank string of at most 160 characters with no control
            // characters.
            if (model is not JsonValue value || !value.TryGetValue<string>(out var name) || string.IsNullOrWhiteSpace(name) || name.Length > 160 || name.Any(char.IsControl)) throw new InvalidOperationException("模型标识无效。");
            target["model"] = name;
        }
        var effort = source["effort"];
        if (effort is not null)
        {
            // The effort must exactly match one of the listed levels, compared case-sensitively.
            if (effort is not JsonValue value || !value.TryGetValue<string>(out var name) || !Efforts.Contains(name)) throw new InvalidOperationException("推理强度无效，请从当前模型支持的档位中选择。");
            target["effort"] = name;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Serilog;
using Bridge.Service.Controls;

namespace Bridge.Service.Controls;

/// <summary>
/// Control vocabulary loader and validator.
/// Loads the vocabulary JSON file and provides query/validation methods.
/// </summary>
public class ControlVocabulary
{
    /// <summary>
    /// Both maps compare keys ignoring case, so lookups accept any casing, and file entries
    /// differing only in case collapse into one.
    /// </summary>
    private readonly Dictionary<string, ControlDefinition> _controls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ControlMapping> _mappings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets all loaded control definitions.
    /// </summary>
    public IReadOnlyDictionary<string, ControlDefinition> Controls => _controls;

    /// <summary>
    /// Gets all loaded control mappings.
    /// </summary>
    public IReadOnlyDictionary<string, ControlMapping> Mappings => _mappings;

    /// <summary>
    /// Loads the vocabulary from a JSON file.
    /// </summary>
    public static async Task<ControlVocabulary> LoadAsync(string vocabPath, string? mappingPath = null)
    {
        // A missing vocabulary file only logs a warning and yields an empty vocabulary. Malformed
        // JSON throws from Deserialize and escapes this method.
        var vocab = new ControlVocabulary();

        // Load vocabulary definitions
        if (File.Exists(vocabPath))
        {
            var json = await File.ReadAllTextAsync(vocabPath);
            var doc = JsonSerializer.Deserialize<VocabDocument>(json);
            if (doc?.Controls != null)
            {
                foreach (var (key, def) in doc.Controls)
                {
                    // Indexer assignment overwrites instead of throwing, so of two keys differing
                    // only in case the later one wins.
                    vocab._controls[key] = def;
                }
            }
            Log.Information("[ControlVocabulary] Loaded {Count} controls from {Path}", vocab._controls.Count, vocabPath);
        }
        else
        {
            Log.Warning("[ControlVocabulary] Vocabulary file not found: {Path}", vocabPath);
        }

        // Load mappings (optional)
        if (mappingPath != null && File.Exists(mappingPath))
        {
            // A missing mapping file is skipped without any log entry, unlike the vocabulary file.
            var json = await File.ReadAllTextAsync(mappingPath);
            var doc = JsonSerializer.Deserialize<MappingDocument>(json);
            if (doc?.Mappings != null)
            {
                foreach (var (key, mapping) in doc.Mappings)
                {
                    vocab._mappings[key] = mapping;
                }
            }
            Log.Information("[ControlVocabulary] Loaded {Count} mappings from {Path}", vocab._mappings.Count, mappingPath);
        }

        return vocab;
    }

    /// <summary>
    /// Checks if a control key is defined.
    /// </summary>
    public bool HasControl(string key) => _controls.ContainsKey(key);

    /// <summary>
    /// Gets a control definition by key.
    /// </summary>
    public ControlDefinition? GetControl(string key) => _controls.TryGetValue(key, out var def) ? def : null;

    /// <summary>
    /// Gets a control mapping by key.
    /// </summary>
    public ControlMapping? GetMapping(string key) => _mappings.TryGetValue(key, out var mapping) ? mapping : null;

    /// <summary>
    /// Checks if a control supports a specific operation.
    /// </summary>
    public bool SupportsOp(string key, string op)
    {
        // Unknown keys and controls with no ops list both report unsupported. Op names match
        // ignoring case, so "set" equals "SET".
        if (!_controls.TryGetValue(key, out var def)) return false;
        return def.Ops?.Contains(op, StringComparer.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Gets controls matching a prefix pattern.
    /// </summary>
    public IEnumerable<(string Key, ControlDefinition Def)> GetControlsByPrefix(string? prefix)
    {
        // Null, empty and "*" all return every control.
        if (string.IsNullOrEmpty(prefix) || prefix == "*")
        {
            return _controls.Select(kv => (kv.Key, kv.Value));
        }

        // Support wildcard patterns like "ap.*" or "be.eng.*"
        if (prefix.EndsWith("*"))
        {
            // Trailing stars are removed before the prefix match, keeping any trailing dot. For
            // example, "be.eng.*" becomes "be.eng." and "ap*" becomes "ap".
            var pattern = prefix.TrimEnd('*');
            return _controls
                .Where(kv => kv.Key.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                .Select(kv => (kv.Key, kv.Value));
        }

        // Exact match
        if (_controls.TryGetValue(prefix, out var def))
        {
            // Returns the key as the caller spelled it, not the stored casing.
            return [(prefix, def)];
        }

        // Without a trailing star the argument must name one control exactly. Anything else yields
        // an empty sequence, never null.
        return [];
    }

    /// <summary>
    /// Validates a value for a control.
    /// </summary>
    public (bool Valid, string? Error) ValidateValue(string key, object? value)
    {
        if (!_controls.TryGetValue(key, out var def))
        {
            return (false, $"Unknown control: {key}");
        }

        // Validate type
        if (value == null)
        {
            // A null value passes only for "void" controls. A control with no type counts as
            // non-void, so null is rejected for it.
            if (def.Type != "void")
            {
                return (false, "Value required");
            }
            return (true, null);
        }

        // Type-specific validation
        if (def.Range != null)
        {
            // Range is checked only for JsonElement numbers and for long, int or double values.
            // Strings, JSON strings and other numeric types pass unchecked.
            if (value is JsonElement elem)
            {
                if (elem.ValueKind == JsonValueKind.Number)
                {
                    // The long bounds are compared as doubles, so a JSON 5.5 against a maximum of
                    // 5 fails.
                    var num = elem.GetDouble();
                    if (def.Range.Min.HasValue && num < def.Range.Min.Value)
                        return (false, $"Value {num} below minimum {def.Range.Min}");
                    if (def.Range.Max.HasValue && num > def.Range.Max.Value)
                        return (false, $"Value {num} above maximum {def.Range.Max}");
                }
            }
            else if (value is long lv)
            {
                if (def.Range.Min.HasValue && lv < def.Range.Min.Value)
                    return (false, $"Value {lv} below minimum {def.Range.Min}");
                if (def.Range.Max.HasValue && lv > def.Range.Max.Value)
                    return (false, $"Value {lv} above maximum {def.Range.Max}");
            }
            else if (value is int iv)
            {
                if (def.Range.Min.HasValue && iv < def.Range.Min.Value)
                    return (false, $"Value {iv} below minimum {def.Range.Min}");
                if (def.Range.Max.HasValue && iv > def.Range.Max.Value)
                    return (false, $"Value {iv} above maximum {def.Range.Max}");
            }
            else if (value is double dv)
            {
                if (def.Range.Min.HasValue && dv < def.Range.Min.Value)
                    return (false, $"Value {dv} below minimum {def.Range.Min}");
                if (def.Range.Max.HasValue && dv > def.Range.Max.Value)
                    return (false, $"Value {dv} above maximum {def.Range.Max}");
            }
        }

        // Enum validation
        if (def.Values != null && def.Values.Count > 0)
        {
            // This check runs after the range check, so both can apply to one control. A
            // JsonElement's ToString gives its string text, so JSON strings and CLR strings
            // compare alike, ignoring case.
            var strVal = value?.ToString();
            if (!def.Values.Contains(strVal, StringComparer.OrdinalIgnoreCase))
            {
                return (false, $"Invalid enum value: {strVal}. Valid values: {string.Join(", ", def.Values)}");
            }
        }

        // The declared type is not checked beyond "void", so a value passes once no range or enum
        // rule rejects it.
        return (true, null);
    }
}

/// <summary>
/// Internal document structure for vocabulary JSON.
/// </summary>
internal class VocabDocument
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("controls")]
    public Dictionary<string, ControlDefinition>? Controls { get; set; }
}

/// <summary>
/// Internal document structure for mapping JSON.
/// </summary>
internal class MappingDocument
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("backend")]
    public string? Backend { get; set; }

    [JsonPropertyName("mappings")]
    public Dictionary<string, ControlMapping>? Mappings { get; set; }
}

/// <summary>
/// Control definition model per specification Section 6.14.
/// </summary>
public class ControlDefinition
{
    /// <summary>Human-readable description.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Supported operations (GET, SET, INC, DEC, EXECUTE).</summary>
    [JsonPropertyName("ops")]
    public List<string>? Ops { get; set; }

    /// <summary>Value type (bool, int, float, enum, string, void).</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>Physical unit of measurement.</summary>
    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    /// <summary>Numeric range constraints.</summary>
    [JsonPropertyName("range")]
    public ControlRange? Range { get; set; }

    /// <summary>Valid values for enum-typed controls.</summary>
    [JsonPropertyName("values")]
    public List<string>? Values { get; set; }

    /// <summary>Implementation notes.</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Categorization tags.</summary>
    [JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }
}

/// <summary>
/// Control mapping per mapping document Section 12.2.
/// </summary>
public class ControlMapping
{
    /// <summary>GET operation mapping.</summary>
    [JsonPropertyName("get")]
    public MappingOperation? Get { get; set; }

    /// <summary>SET operation mapping.</summary>
    [JsonPropertyName("set")]
    public MappingOperation? Set { get; set; }

    /// <summary>FIRE/EXECUTE operation mapping.</summary>
    [JsonPropertyName("fire")]
    public MappingOperation? Fire { get; set; }

    /// <summary>Backend-specific aliases.</summary>
    [JsonPropertyName("aliases")]
    public List<string>? Aliases { get; set; }
}

/// <summary>
/// Single operation mapping.
/// </summary>
public class MappingOperation
{
    /// <summary>Event type (simvar, event, client).</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>Variable or event name.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>Unit for SimVar access.</summary>
    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    /// <summary>Static parameter for event.</summary>
    [JsonPropertyName("param")]
    public JsonElement? Param { get; set; }

    /// <summary>Value transformation function.</summary>
    [JsonPropertyName("transform")]
    public string? Transform { get; set; }

    /// <summary>Custom handler function.</summary>
    [JsonPropertyName("handler")]
    public string? Handler { get; set; }

    /// <summary>Implementation notes.</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>Multi-step operations for complex controls.</summary>
    [JsonPropertyName("steps")]
    public List<MappingOperation>? Steps { get; set; }

    /// <summary>Enum value mapping (backend value -> integer).</summary>
    [JsonPropertyName("enumMap")]
    public Dictionary<string, int>? EnumMap { get; set; }
}

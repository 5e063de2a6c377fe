using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Service.Controls;

namespace Bridge.Service.Controls;

/// <summary>
/// Protocol error object per specification Section 6.8.
/// </summary>
public record ControlError
{
    /// <summary>
    /// Error code (machine-readable).
    /// </summary>
    [JsonPropertyName("code")]
    public required string Code { get; init; } = "";

    /// <summary>
    /// Human-readable message.
    /// </summary>
    [JsonPropertyName("message")]
    public required string Message { get; init; } = "";

    /// <summary>
    /// Optional error details.
    /// </summary>
    [JsonPropertyName("details")]
    public Dictionary<string, object?>? Details { get; init; }
}

/// <summary>
/// Control metadata per specification Section 6.9.
/// </summary>
public record ControlMeta
{
    /// <summary>
    /// Canonical dotted name.
    /// </summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; } = "";

    /// <summary>
    /// Operations the control supports.
    /// </summary>
    [JsonPropertyName("ops")]
    public required List<string> Ops { get; init; } = [];

    /// <summary>
    /// Value type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "int";

    /// <summary>
    /// Physical unit.
    /// </summary>
    [JsonPropertyName("unit")]
    public string? Unit { get; init; }

    /// <summary>
    /// Numeric range constraints.
    /// </summary>
    [JsonPropertyName("range")]
    public ControlRange? Range { get; init; }

    /// <summary>
    /// Valid enum values for enum-typed controls.
    /// </summary>
    [JsonPropertyName("values")]
    public List<string>? Values { get; init; }

    /// <summary>
    /// Human-readable description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Implementation notes.
    /// </summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; init; }
}

/// <summary>
/// Numeric range constraints.
/// </summary>
public record ControlRange
{
    /// <summary>Minimum value.</summary>
    [JsonPropertyName("min")]
    public long? Min { get; init; }

    /// <summary>Maximum value.</summary>
    [JsonPropertyName("max")]
    public long? Max { get; init; }

    /// <summary>Suggested step size.</summary>
    [JsonPropertyName("step")]
    public long? Step { get; init; }
}

/// <summary>
/// Helper methods for creating control messages.
/// </summary>
public static class ControlMessages
{
    /// <summary>
    /// Creates a success response to a request message.
    /// </summary>
    public static ControlMessage OkResponse(ControlMessage request, object? value = null, string? unit = null)
    {
        // Echoes the request's Id, Op and Key so the client can pair the reply with its request. A
        // null value leaves Value unset instead of serialized, so "no value" and a JSON null look
        // the same to the client.
        return new ControlMessage
        {
            Version = 1,
            Id = request.Id,
            Op = request.Op,
            Key = request.Key,
            Ok = true,
            Value = value != null ? JsonSerializer.SerializeToElement(value) : null,
            Unit = unit,
            Source = "bridge"
        };
    }

    /// <summary>
    /// Creates an error response to a request message.
    /// </summary>
    public static ControlMessage ErrorResponse(ControlMessage request, string code, string message, Dictionary<string, object?>? details = null)
    {
        // Carries no Value or Unit. The outcome is conveyed only by Ok being false and by the
        // Error object, whose Code is the machine-readable field.
        return new ControlMessage
        {
            Version = 1,
            Id = request.Id,
            Op = request.Op,
            Key = request.Key,
            Ok = false,
            Error = new ControlError { Code = code, Message = message, Details = details },
            Source = "bridge"
        };
    }

    /// <summary>
    /// Creates a LIST response with control metadata.
    /// </summary>
    public static ControlMessage ListResponse(ControlMessage request, List<ControlMeta> meta)
    {
        // Op is fixed to "LIST" whatever the request carried, and Key is not echoed, so the reply
        // does not repeat which filter was asked for.
        return new ControlMessage
        {
            Version = 1,
            Id = request.Id,
            Op = "LIST",
            Ok = true,
            Meta = meta,
            Source = "bridge"
        };
    }

    /// <summary>
    /// Creates a ControlChanged event message.
    /// </summary>
    public static ControlMessage ControlChanged(string key, object? value, object? previousValue = null, string? unit = null)
    {
        // This is not a reply, so it gets a fresh GUID in place of a request Id. Value is always
        // serialized, so a null value becomes a JSON null element, while a null previous value
        // leaves PreviousValue unset. The timestamp is UTC in the round-trip "o" format.
        return new ControlMessage
        {
            Version = 1,
            Id = Guid.NewGuid().ToString(),
            Event = "ControlChanged",
            Key = key,
            Value = JsonSerializer.SerializeToElement(value),
            PreviousValue = previousValue != null ? JsonSerializer.SerializeToElement(previousValue) : null,
            Unit = unit,
            Source = "sim",
            Timestamp = DateTime.UtcNow.ToString("o")
        };
    }
}

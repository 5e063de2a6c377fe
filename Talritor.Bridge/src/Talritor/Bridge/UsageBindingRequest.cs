/*
 * Carries the account key, email and plan, and rejects unknown JSON properties during
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace Talritor.Bridge;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UsageBindingRequest(string AccountKey, string Email, string Plan);

/*
 * Holds five init-only values in a positional record that compares instances by value across all
 * fields.
 */
namespace Talritor.Bridge;

public sealed record SessionView(
    string Token,
    string DeviceId,
    string Subject,
    int PasswordVersion,
    long ExpiresAt);

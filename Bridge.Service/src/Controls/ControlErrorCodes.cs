/*
 * Holds fixed string codes that name kinds of control failure, such as an unknown key, a bad value
 * or a timeout.
 */
namespace Bridge.Service.Controls;

/// <summary>Stable control error codes.</summary>
public static class ControlErrorCodes
{
    /// <summary>
    /// Each value is its constant's name written in upper snake case.
    /// </summary>
    public const string UnknownKey = "UNKNOWN_KEY";
    public const string OpNotSupported = "OP_NOT_SUPPORTED";
    public const string BadValue = "BAD_VALUE";
    public const string SimNotConnected = "SIM_NOT_CONNECTED";
    public const string Timeout = "TIMEOUT";
    public const string BackendError = "BACKEND_ERROR";
    public const string RateLimited = "RATE_LIMITED";
    public const string InvalidEnvelope = "INVALID_ENVELOPE";
}

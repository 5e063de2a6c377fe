namespace Bridge.Service.Controls;

/// <summary>
/// Service-side control backend that gets, sets and fires controls by key.
/// </summary>
public interface IControlBackend
{
    string Name { get; }
    bool IsConnected { get; }
    /// <summary>
    /// Every operation reports through a result rather than its own type, so callers handle get,
    /// set and fire failures alike.
    /// </summary>
    Task<ControlBackendResult> GetAsync(string key, CancellationToken ct = default);
    Task<ControlBackendResult> SetAsync(string key, object value, CancellationToken ct = default);
    Task<ControlBackendResult> FireAsync(string key, CancellationToken ct = default);
    /// <summary>
    /// The two object arguments follow the key; both may be null.
    /// </summary>
    event Action<string, object?, object?>? OnValueChanged;
}

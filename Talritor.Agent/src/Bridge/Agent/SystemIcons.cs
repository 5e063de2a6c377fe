namespace Bridge.Agent;
using SysIcon = System.Drawing.SystemIcons;

/// <summary>
/// Fallback icon when embedded icon resource not found.
/// </summary>
internal static class SystemIcons
{
    /// <summary>
    /// Wraps System.Drawing.SystemIcons so the tray code can call SystemIcons.Application inside
    /// this namespace.
    /// </summary>
    public static System.Drawing.Icon Application => SysIcon.Application;
}

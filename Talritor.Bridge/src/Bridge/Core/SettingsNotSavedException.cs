namespace Bridge.Core;

/// <summary>The settings couldn't be written; what stopped them is the inner exception.</summary>
public sealed class SettingsNotSavedException(Exception reason) : Exception("The settings weren’t saved.", reason);

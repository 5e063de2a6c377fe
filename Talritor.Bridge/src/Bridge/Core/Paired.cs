namespace Bridge.Core;

/// <summary>An account this copy of the app is paired to.</summary>
public sealed record Paired(string Key, string Name, string? Gig)
{
    /// <summary>"Name, playing at Gig", or just the account’s name when it has no gig.</summary>
    public string Summary => Gig is null ? Name : $"{Name}, playing at {Gig}";
}

namespace Bridge.Core;

/// <summary>One sent play as the server answered it.</summary>
/// <param name="EventId">The play's identifier.</param>
/// <param name="Taken">Whether the server stored it.</param>
/// <param name="Hidden">Whether it is hidden, when the server said.</param>
public sealed record SentPlay(string EventId, bool Taken, bool? Hidden);

/// <summary>The server's answer to a send.</summary>
/// <param name="Paused">Whether sending is paused for the gig.</param>
/// <param name="Plays">Each play that was sent.</param>
public sealed record SentPlays(bool Paused, IReadOnlyList<SentPlay> Plays);

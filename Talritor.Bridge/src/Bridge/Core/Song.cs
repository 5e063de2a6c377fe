namespace Bridge.Core;

/// <summary>Length in seconds is what VirtualDJ reports; Milliseconds is what the server takes.</summary>
public sealed record Song(string FilePath, string? Title, string? Artist, double? Bpm, string? Key, double? LengthSeconds);

/// <summary>
/// Of drops 0 and anything from 86,400 up. Milliseconds keeps 0 and turns 212.3456 into 212346; int
/// holds the top value, 86,399,999, without overflow.
/// </summary>
public static class SongLength
{
	/// <summary>Kept only when it is a plausible length; a day's worth of seconds is itself reported when nothing is known.</summary>
	public static double? Of(double? seconds) => seconds is > 0 and < 86_400 ? seconds : null;

	/// <summary>What the server's songs/start reads as LengthSeconds: whole milliseconds or absent, never a partial or a made-up one.</summary>
	public static int? Milliseconds(double? seconds) => seconds is >= 0 and < 86_400
		? (int)Math.Round(seconds.Value * 1000, MidpointRounding.AwayFromZero)
		: null;
}

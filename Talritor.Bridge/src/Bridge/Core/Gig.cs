namespace Bridge.Core;

/// <summary>The gig this copy of Playlist Tools is set to send to.</summary>
/// <param name="Id">The number the server gave the gig — every send is addressed to it.</param>
/// <param name="Slug">The gig's short name, for people rather than the machine.</param>
/// <param name="Name">The gig's title.</param>
/// <param name="Venue">Where it happens — a place, a screen, or both.</param>
/// <param name="Sharing">Whether requests are open: people may add songs and the audience page shows.</param>
/// <param name="Url">The page guests open to ask for songs. An answer without it is not read as a gig.</param>
/// <param name="ScreenUrl">The live screen page, when the server gave one. Absent means the screen page is derived from <paramref name="Url"/>.</param>
public sealed record Gig(int Id, string Slug, string Name, string Venue, bool Sharing, Uri Url, Uri? ScreenUrl = null)
{
    /// <summary>The screen page: the server's link when it gave one, otherwise the guest page with <c>/screen</c> after it.</summary>
    public Uri Screen =>
        ScreenUrl ?? new Uri(Url.AbsoluteUri.TrimEnd('/') + "/screen");
}

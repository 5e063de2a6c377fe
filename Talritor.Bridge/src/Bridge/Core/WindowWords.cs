using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridge.Core
{
    /// <summary>
    /// The words in the bridge's window that don't belong in any one place: what the welcome says,
    /// what a sent song's badge says, what each source reader needs the page to set up, what a
    /// failure means and what a button asks. Keeping them together keeps the wording the same
    /// wherever it appears; the form only puts them in boxes.
    /// </summary>
    public static class WindowWords
    {
        /// <summary>The welcome's first line.</summary>
        public const string SetupIntro =
            "Sends the songs you play to your live gig in Playlist Tools, so dancers see them on their phones.";

        /// <summary>A sent song's badge beside its name: the colour first, so it can be read at a glance
        /// down the list; the words say the same thing for anyone who can't tell the colours apart.
        /// Sent is a success (green), a queued or refused song is amber, something hidden or
        /// not taken is steel blue. Nothing in red.</summary>
        public static (string Label, Tone Tone) Badge(QueueStatus status) => status switch
        {
            QueueStatus.Sent => ("Sent", Tone.Ok),
            QueueStatus.Queued => ("Queued", Tone.Warning),
            QueueStatus.Hidden => ("Hidden", Tone.Waiting),
            QueueStatus.Refused => ("Refused", Tone.Warning),
            _ => ("Not taken", Tone.Waiting),
        };

        /// <summary>The checklist a dj gets walked through once: pairing with Playlist Tools, then
        /// saying what the bridge reads.</summary>
        public static IReadOnlyList<SetupStep> SetupSteps(BridgeSettings settings)
        {
            // Being paired rests only on the stored key being non-empty, not on PairedAs. A key
            // kept without a name still counts as paired and shows "Paired as this computer". Key
            // must not be null, because its Length is read directly.
            bool paired = settings.Key.Length > 0;
            // The order is the order the dj is walked through: pairing first, then the source. The
            // second step is done once the settings are complete, as the bridge then reads and
            // sends. The pairing step's title switches between the name to pair and whom it's
            // paired as. Its hint about getting a code stays the same either way, so a paired dj
            // still sees how to pair again.
            return new[]
            {
                new SetupStep(
                    paired ? "Paired as " + (settings.PairedAs.Length > 0 ? settings.PairedAs : "this computer") : "Pair with Playlist Tools",
                    paired,
                    "Get a code in Playlist Tools: Gigs › Bridges › Pair a bridge. It works once, for 15 minutes."),
                new SetupStep(
                    "Say what it reads",
                    settings.IsComplete,
                    "VirtualDJ (its Network Control port and password), Mixxx, djay, the Spotify app, What’s Now Playing or Denon DJ: in Settings › Source."),
            };
        }

        /// <summary>The pairing code the way it's shown: in two halves, so the dj can read it out in
        /// groups.</summary>
        public static string Shown(string code) => code[..(code.Length / 2)] + " " + code[(code.Length / 2)..];

        /// <summary>The window's confirmation of a new pairing (along with <see cref="Paired"/>).</summary>
        public static (string Title, string Text) AskToPair(string code, BridgeSettings settings)
            => ("Pair the bridge with code " + Shown(code) + "?",
                settings.Key.Length == 0
                    ? "It then sends the songs you play to the gig the code is for."
                    : "It then uses the code’s key instead of the one it has now ("
                        + (settings.PairedAs.Length > 0 ? settings.PairedAs : "from before") + ").");

        /// <summary>
        /// What the window says once it's paired: whose gig it now answers, and what else a dj
        /// must do when pairing alone wasn't the whole setup.
        /// </summary>
        public static (string Title, string Text) Paired(Paired paired, BridgeSettings settings)
            => ("Paired: " + paired.Summary,
                settings.IsComplete ? "The bridge sends the songs you play."
                                    : "Then say what it reads: the bridge’s window shows how.");

        /// <summary>
        /// What a failed pairing says: the server in its words, or that it couldn't be reached.
        /// </summary>
        public static (string Title, string Text) NotPaired(Exception error)
            => ("The bridge didn’t pair", Pairing.Message(error));

        /// <summary>The note shown under the source pick: what that source needs this computer and
        /// the Playlist Tools page to be set up as.</summary>
        public static string SourceNote(Source source) => source switch
        {
            Source.Mixxx => "Play from Mixxx on this computer. Mixxx adds the song on air (by volume and crossfader) to its History; the bridge only reads the latest one from Mixxx’s library.",
            Source.WhatsNowPlaying => "For Serato, Traktor, rekordbox, Engine DJ and others: run What’s Now Playing (whatsnowplaying.github.io) on this computer with the program you play from, and keep its web server on (port 8899, as it starts). The bridge asks it what plays every 2 seconds. Keep its Artist Extras off: the bridge doesn’t need its pictures.",
            Source.Djay => "Play from djay Pro on this computer. djay adds each song it plays on air to its history; the bridge only reads the latest one from djay’s library.",
            Source.Denon => "Play from Denon DJ gear with Engine OS (PRIME, SC5000/SC6000, SC LIVE, MIXSTREAM PRO) on the same network as this computer: both on the same router, by cable or Wi‑Fi. The bridge finds the players by itself and only listens: each deck’s song, whether it plays and how far its fader is up (a Denon mixer’s too). If Windows asks whether the bridge may use the network, allow it on private networks. The tempo comes from the player, the key from Playlist Tools once the song is found.",
            Source.Spotify => "Play from the Spotify app on this computer. The bridge reads what plays from Windows’ media controls (the song and its artist) and doesn’t open Spotify; Playlist Tools then finds the song.",
            _ => "The bridge only asks what plays. It never controls VirtualDJ.",
        };

        /// <summary>What the window says when a failure isn't one the dj can act on: the bridge says so
        /// and goes on, with the failure itself in its own words.</summary>
        public static (string Title, string Text) WentWrong(Exception error)
            => ("Something went wrong in the bridge",
                "It goes on running. If it happens again, quit and open it again. (" + error.Message + ")");

        /// <summary>The source picks as shown, in order: display name, then its <see cref="Source"/>.</summary>
        public static readonly IReadOnlyList<(string Label, Source Value)> SourceChoices = new[]
        {
            ("VirtualDJ", Source.VirtualDJ), ("Spotify on this PC", Source.Spotify), ("djay", Source.Djay),
            ("Mixxx", Source.Mixxx), ("What’s Now Playing", Source.WhatsNowPlaying), ("Denon DJ", Source.Denon),
        };

        // The prompt before the gig ends: says what happens to its page and to the songs
        // played afterwards, because the button's own label only says the gig ends.
        public static readonly (string Title, string Text) AskToEnd = (
            "End the gig?",
            "Its page becomes the setlist, and songs played after this aren’t sent. You can go live again on the Gigs page.");

        /// <summary>What the window says when a key couldn't be kept: the bridge says so and works until
        /// the dj quits.</summary>
        public static readonly (string Title, string Text) NotKept = (
            "The bridge couldn’t keep its key",
            "It works until you quit; after that it needs pairing again. Check that you’re signed in to Windows as yourself, then change the setting again.");

        /// <summary>What the window says when the bridge's settings couldn't be kept.</summary>
        public static readonly (string Title, string Text) SettingsNotKept = (
            "The bridge couldn’t keep its settings",
            "It goes on with them until you quit. Antivirus or a full disk may be keeping it from writing its file; change the setting again later.");
    }
}

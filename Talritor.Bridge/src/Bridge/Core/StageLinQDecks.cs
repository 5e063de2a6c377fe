/*
 * Keeps the latest StageLinQ state values for each device, keyed by the hex form of its token, and
 * turns them into a snapshot of numbered decks. Apply records values for followed paths, Add
 * registers a device, and Remove forgets it. Every access takes the same lock, so updates from
 * several threads and Snapshot never see a half-changed dictionary. Snapshot orders the devices,
 * numbers their decks one after another, estimates how loud each deck comes out, and names the
 * loudest playing deck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Convert;
using static System.Math;
using static Bridge.Core.StageLinQ;
using static System.StringComparer;

namespace Bridge.Core;

/// <summary>A deck's state as StageLinQ reports it, in "/Engine/Deck1" form.</summary>
public sealed class StageLinQDecks
{
    public void Apply(
        byte[] token, string software, string name, StateValue value
    )
    {
        // Paths outside Followed are dropped before taking the lock, so only followed states are
        // ever stored.
        if (!Followed.Contains(name))
            return;
        lock (guard)
        {
            var id = ToHexString(token);
            // Software is recorded only when the device is first seen. Later calls keep the
            // existing entry.
            if (!devices.TryGetValue(id, out var device))
                devices[id] = device = (token, new Device(software));
            device.Device.States[name] = value;
            // "/Engine/Deck1/ExternalMixerVolume" exists only where the deck
            // is wired to an external mixer, which is exactly when it drives
            // the volumes.
            if (name.EndsWith(ExternalMixer, StringComparison.Ordinal) &&
                    value.Number > 0)
                device.Device.Mixer = true;
        }
    }

    public void Add(byte[] token, string software)
    {
        lock (guard)
        {
            // TryAdd leaves an existing device and its states untouched.
            devices.TryAdd(
                ToHexString(token), (token, new Device(software))
            );
        }
    }

    public void Remove(byte[] token)
    {
        lock (guard)
        {
            devices.Remove(ToHexString(token));
        }
    }

    /// <returns> the number of states held </returns>
    internal int StateCount
    {
        get
        {
            lock (guard)
            {
                return devices.Values.Sum(d => d.Device.States.Count);
            }
        }
    }

    /// <summary>
    /// The decks as the players show them, built from a copy of the state
    /// held.
    /// </summary>
    public VdjSnapshot Snapshot()
    {
        lock (guard)
        {
            // Devices without a valid player number sort last. Ties are ordered by hex token, so
            // the order is stable between snapshots.
            var devices = this
            .devices
            .Values
            .OrderBy(d => Player(d.Device) ?? int.MaxValue)
            .ThenBy(d => ToHexString(d.Token), Ordinal);
            var decks = new List<DeckSnapshot>();
            var louds = new Dictionary<int, double>();
            foreach (var (_, device) in devices)
            {
                // A finite DeckCount is clamped to 1–4 and truncated, so 3.7 gives 3. Otherwise
                // the model's deck count for the software is used, or 2 if the software is not
                // listed.
                var count = device.States.GetValueOrDefault("/Engine/DeckCount")
                        ?.Number is double n && double.IsFinite(n) ?
                    (int) Clamp(n, 1, 4) :
                    Models.GetValueOrDefault(device.Software)?.Decks ?? 2;
                for (var index = 1; index <= count; index++)
                {
                    // Numbers continue across devices: a device with 2 decks followed by one with
                    // 4 gives decks 1–2 and 3–6.
                    var deck = decks.Count + 1;
                    var text = Text("Track/SongName")
                            is { Length: > 0 } title ?
                        title :
                       null;
                    var artist = Text("Track/ArtistName")
                            is { Length: > 0 } value ?
                        value :
                       null;
                    // A deck counts as loaded if it has a non-empty title or artist, or if its
                    // SongLoaded flag is true.
                    var loaded = text is not null ||
                            artist is not null ||
                            Value("Track/SongLoaded")?.Flag ==
                            true;
                    var gain = Volume(device, index);
                    // Only decks that are loaded, playing and louder than Audible (0.1) compete to
                    // be the loudest.
                    if (loaded &&
                            Value("Play")?.Flag == true &&
                            gain > Audible)
                        louds[deck] = gain;
                    decks.Add(new DeckSnapshot(
                        deck,
                        loaded,
                        louds.ContainsKey(deck),
                        !loaded ?
                            null :
                            new Song(
                                OneDeck.File("denon", artist, text),
                                text,
                                artist,
                                Value("Track/BPM")?.Number is double b and
                                    > 0 ?
                                    b :
                                   null,
                                null,
                                null
                            )
                    ));

                    StateValue? Value(string path)
                    {
                        return device.States.GetValueOrDefault(
                            $"/Engine/Deck{index}/{path}"
                        );
                    }

                    string? Text(string path)
                    {
                        return Value(path) is { } state ? state.Text : null;
                    }
                }
            }

            // The loudest deck wins, and ties go to the lowest deck number. If decks 2 and 5 are
            // both at 0.8, deck 2 is chosen.
            return new VdjSnapshot(decks, louds.Count == 0 ?
                null :
                louds.OrderByDescending(v => v.Value)
                    .ThenBy(v => v.Key)
                    .First()
                    .Key);
        }
    }

    private static int? Player(Device device)
    {
        // Only numbers from 1 to 4 inclusive count, and the cast truncates, so 2.5 gives player 2.
        return device.States.GetValueOrDefault("/Client/Preferences/Player")
                    ?.Number is
                    >= 1 and
                    <= 4 ?
            (int) device.States["/Client/Preferences/Player"].Number!.Value :
           null;
    }

    /// <summary>
    /// How loud a deck comes out: its own channel's fader through the
    /// crossfader's cut between the channels. A deck wired to an external
    /// mixer takes that mixer's volume instead, and is full where neither
    /// is known.
    /// </summary>
    private static double Volume(Device device, int deck)
    {
        if (device.States.GetValueOrDefault($"/Mixer/CH{deck}faderPosition")
                ?.Number is
                { } fader)
        {
            // A closed or negative fader is silent, whatever the crossfader says.
            if (fader <= 0)
                return 0;
            var crossfader = device.States.GetValueOrDefault(
                        "/Mixer/CrossfaderPosition"
                    )
                    ?.Number ??
                0.5;
            // Odd decks are full up to 0.5, fade out linearly and are silent above 0.8. Even decks
            // mirror this between 0.2 and 0.5. For example, an odd deck at 0.65 gives 1 - 0.15/0.3
            // = 0.5. A missing crossfader is taken as 0.5, which leaves both sides full.
            var cut = deck % 2 == 1 ?
                crossfader > 0.8 ?
                    0 :
                crossfader <= 0.5 ?
                    1 :
                1 - (crossfader - 0.5) / 0.3 :
            crossfader < 0.2 ?
                0 :
                crossfader >= 0.5 ?
                1 :
                (crossfader - 0.2) / 0.3;
            return fader * cut;
        }

        // The external mixer's volume is used only when there is no channel fader state and the
        // device has been flagged in Apply.
        if (device.Mixer &&
                device.States.GetValueOrDefault(
                        $"/Engine/Deck{deck}{ExternalMixer}"
                    )
                    ?.Number is
                    { } external)
            return external;
        return 1;
    }

    /// <summary>
    /// The key is the token's hex string. The tuple also keeps the raw token, which Snapshot uses
    /// for ordering.
    /// </summary>
    private readonly Dictionary<string, (byte[] Token, Device Device)>
        devices = new();

    private readonly object guard = new();

    /// <summary>
    /// Holds the latest value for each followed path, the software it was registered with, and
    /// whether it has reported an external mixer.
    /// </summary>
    private sealed class Device(string software)
    {
        public string Software { get; } = software;

        public Dictionary<string, StateValue> States { get; } = new();

        public bool Mixer { get; set; }
    }

    private const double Audible = .1;

    private const string ExternalMixer = "/ExternalMixerVolume";
}

/*
 * Keeps a list of plays bound for a server, saved as JSON in one file, with each play tied to a
 * gig or waiting without one. Public methods take a single non-reentrant gate before touching the
 * list. Each change bumps a counter, and Save compares it with the count at the last write to
 * decide whether to write at all. Post sends a group outside the gate and then records the
 * server's verdict for each play, Refused counts refusals and schedules retries, and Gone drops a
 * whole gig when the server reports it gone. An entry is done once it was not taken, or once its
 * sending and any hide or removal have reached the server.
 */
namespace Bridge.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    // Plays that still have to reach the server, kept on disk so a restart does not lose them. A play stays
    // here until it is done with - taken, given up on, or its hide/remove has been passed on - not merely until
    // sending it succeeded.
    public sealed class PlayQueue
    {
        private const int PerRequest = 100;
        /// <summary>
        /// Kept bounds both how far back IsRepeatAsync looks and how many done entries Prune
        /// leaves.
        /// </summary>
        private const int Kept = 50;

        // Bounds of the backoff before a refused play is tried again.
        private static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan LastRetry = TimeSpan.FromHours(1);

        // How long a play without a gig may wait before it is dropped.
        private static readonly TimeSpan WaitsAtMost = TimeSpan.FromHours(6);

        // At most this many plays without a gig are kept waiting; the oldest go first.
        private const int MostWaiting = 200;

        private const int MostRefusals = 5; // after this, the play is given up as not taken

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, and null values such as
        /// an unset RetryAt or Refusal are left out of the file.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly string file;
        /// <summary>
        /// Guards entries and the counters; SemaphoreSlim is not reentrant, so code running inside
        /// Locked must not call Locked again or it waits on itself.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly SemaphoreSlim flushing = new(1, 1);
        private List<Entry> entries;
        /// <summary>
        /// Bytes last read from or written to the file, and null if reading failed; Save uses them
        /// to skip rewriting identical content.
        /// </summary>
        private byte[] written;
        /// <summary>
        /// Bumped by every mutation through Changed; savedAt holds its value from when the list
        /// last matched the file, so equal values mean there is nothing to write.
        /// </summary>
        private int changes;
        private int savedAt;
        /// <summary>
        /// Last result of Recent, reused while no change has happened and the same limit is asked
        /// for.
        /// </summary>
        private (int Seen, int Limit, IReadOnlyList<QueuedPlay> Plays)? recentAt;

        public PlayQueue(string file)
        {
            this.file = file;

            try
            {
                written = File.ReadAllBytes(file);
                // OfType drops null elements of the array, so later code can treat every entry as
                // non-null.
                entries = (JsonSerializer.Deserialize<List<Entry>>(written, Json) ?? []).OfType<Entry>().ToList();
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
            {
                // A missing, unreadable or malformed file starts an empty queue, which replaces
                // the file on the next Save that has changes.
                entries = [];
            }
        }

        /// <summary>
        /// Releases the gate in finally, even when work throws, so one failed call cannot hold the
        /// queue locked.
        /// </summary>
        private async Task<T> Locked<T>(Func<Task<T>> work)
        {
            await gate.WaitAsync();
            try
            {
                return await work();
            }
            finally
            {
                gate.Release();
            }
        }

        private Task Locked(Action work) => Locked(() =>
        {
            work();
            return Task.FromResult(true);
        });

        private Task<T> Locked<T>(Func<T> work) => Locked(() => Task.FromResult(work()));

        /// <summary>
        /// The new entry goes at the end, so list order is arrival order, and the oldest-first
        /// trimming here and in Prune relies on that.
        /// </summary>
        public Task AddAsync(PlayEvent played, int? gigId, bool hidden = false) => Locked(() =>
        {
            entries.Add(new Entry { Event = played, GigId = gigId, Hidden = hidden });
            Changed();

            if (gigId is null)
            {
                // A play without a gig: drop the ones that have waited too long, and keep only the newest
                // MostWaiting of them.
                var old = played.PlayedAt - WaitsAtMost;
                // The cutoff is measured from the new play's time: a play at 20:00 drops waiting
                // plays from before 14:00.
                entries.RemoveAll(e => e.GigId is null && e.Event.PlayedAt < old);
                var offline = entries.Where(e => e.GigId is null).ToList();
                // Oldest in list order go first: with 203 waiting, Take(3) picks the first three
                // added and leaves 200.
                var beyondCap = offline.Take(Math.Max(0, offline.Count - MostWaiting)).ToHashSet();
                entries.RemoveAll(beyondCap.Contains);
            }

            Save();
        });

        // Hands the plays waiting without a gig to the gig that has now begun, after dropping those that
        // waited too long.
        public Task AdoptAsync(int gigId, DateTimeOffset now) => Locked(() =>
        {
            // Returning here skips the save when nothing waits for a gig.
            if (!entries.Any(e => e.GigId is null))
            {
                return;
            }

            // Waiting plays older than six hours before now are dropped rather than credited to
            // the new gig.
            var cutoff = now - WaitsAtMost;
            entries.RemoveAll(e => e.GigId is null && e.Event.PlayedAt < cutoff);

            foreach (var waiting in entries.Where(e => e.GigId is null))
            {
                waiting.GigId = gigId;
            }

            Changed();
            Save();
        });

        /// <summary>
        /// Plays without a gig don't count as unsent, since they cannot be sent until adopted.
        /// </summary>
        public Task<bool> HasUnsentAsync() => Locked(() => entries.Any(e => e.GigId is not null && !e.Done));

        // Drops every play that is still waiting without a gig, without sending it.
        public Task DropWaitingAsync() => Locked(() =>
        {
            if (entries.RemoveAll(e => e.GigId is null) == 0)
            {
                return;
            }

            Changed();
            Save();
        });

        public Task HideLatestAsync() => Locked(() =>
        {
            // Latest means last in list order among entries not removed, so repeated calls keep
            // marking the same play.
            var latest = entries.LastOrDefault(e => !e.Removed);

            if (latest is null)
            {
                return;
            }

            // Setting Hidden keeps a sent entry from being done until HiddenOnServer agrees.
            latest.Hidden = true;
            Changed();
            Save();
        });

        public Task UndoLatestAsync() => Locked(() =>
        {
            // Each call removes one more play, stepping back through the list; an entry never sent
            // is done at once, while a sent one waits for RemovedOnServer.
            var latest = entries.LastOrDefault(e => !e.Removed);

            if (latest is null)
            {
                return;
            }

            latest.Removed = true;
            Changed();
            Save();
        });

        /// <summary>
        /// Checks the last Kept entries in list order, removed and gigless ones included; file
        /// paths decide when both plays have one, otherwise title and artist, ignoring case. With
        /// an earlier play of 180000 ms the window is four minutes on either side, because Duration
        /// makes the gap absolute.
        /// </summary>
        public Task<bool> IsRepeatAsync(PlayEvent played) => Locked(() => Task.FromResult(
            entries.TakeLast(Kept).Any(p => (p.Event.FilePath is not null && played.FilePath is not null
                ? p.Event.FilePath == played.FilePath
                : string.Equals(p.Event.Title, played.Title, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Event.Artist, played.Artist, StringComparison.OrdinalIgnoreCase))
                    // Within the length of the earlier play (ten minutes when unknown) plus a minute.
                    && (played.PlayedAt - p.Event.PlayedAt).Duration() < TimeSpan.FromMilliseconds(p.Event.DurationMs ?? 600_000) + TimeSpan.FromMinutes(1))));

        public Task<IReadOnlyList<QueuedPlay>> RecentAsync(int limit = 10) =>
            Locked(() => Task.FromResult(Recent(limit)));

        private IReadOnlyList<QueuedPlay> Recent(int limit)
        {
            if (recentAt is { } seen && seen.Seen == changes && seen.Limit == limit)
            {
                return seen.Plays;
            }

            // Newest first; status takes the first that holds: not taken, hidden, sent, refused at
            // least once, otherwise queued.
            var plays = entries
                .Where(e => !e.Removed)
                .TakeLast(limit)
                .Reverse()
                .Select(e => new QueuedPlay(
                    e.Event,
                    e.NotTaken ? QueueStatus.NotTaken : e.Hidden ? QueueStatus.Hidden : e.Sent ? QueueStatus.Sent : e.Refusals > 0 ? QueueStatus.Waiting : QueueStatus.Queued,
                    e.Refusal))
                .ToList();
            recentAt = (changes, limit, plays);
            return plays;
        }

        // Sends one group of plays of a gig and records what the server said about each of them.
        private async Task Post(IReadOnlyList<PlayEvent> part, int gigId, IBridgeServer server, Flushed flushed)
        {
            var ids = part.Select(p => p.Id).ToHashSet();
            // Hidden ids are read under the gate, but the send runs outside it, because Gone takes
            // the gate itself when the gig is gone.
            var hidden = await Locked(() => entries
                .Where(e => e.GigId == gigId && e.Hidden && ids.Contains(e.Event.Id))
                .Select(e => e.Event.Id)
                .ToHashSet());

            SentPlays? answer = null;

            await Gone(gigId, async () =>
            {
                answer = await server.SendAsync(part, hidden, gigId);
            });

            // Null means Gone caught a vanished gig and already removed its entries; other server
            // errors reach the caller.
            if (answer is null)
            {
                return;
            }

            await Locked(() =>
            {
                flushed.Talked = true;
                flushed.Paused = answer.Paused;
                // Take the first answer for each id.
                var answered = answer.Plays.GroupBy(p => p.EventId).ToDictionary(g => g.Key, g => g.First());
                // Changes are only counted here; they reach the file on a later Save.
                Update([.. ids], gigId, e =>
                {
                    e.Sent = true;
                    var play = answered.GetValueOrDefault(e.Event.Id);
                    // A paused answer marks every play of the group as not taken, whatever each
                    // play's own answer said.
                    e.NotTaken = answer.Paused || play?.Taken != true;
                    e.HiddenOnServer = play?.Hidden == true;
                });
            });
        }

        /// <summary>
        /// Takes no gate itself; after MostRefusals the entry becomes Sent and NotTaken, which
        /// makes it done.
        /// </summary>
        private void Refused(PlayEvent played, int gigId, string message, DateTimeOffset now, Flushed flushed)
        {
            flushed.Talked = true;
            flushed.Refused = message;
            flushed.RefusedGig = gigId;

            Update([played.Id], gigId, e =>
            {
                e.Refusal = message;
                e.Refusals += 1;

                if (e.Refusals >= MostRefusals)
                {
                    e.Sent = true;
                    e.NotTaken = true;
                }

                // The delay comes from Retry.Delay with the refusal count and the one-minute and
                // one-hour bounds, and it is set even on the final refusal.
                e.RetryAt = now + Retry.Delay(e.Refusals, FirstRetry, LastRetry);
            });
        }

        // Applies change to every entry among ids that belongs to the given gig.
        private void Update(IReadOnlyCollection<string> ids, int gigId, Action<Entry> change)
        {
            // Entries with the same id under another gig are left alone; Changed runs once per
            // matched entry, so unmatched ids leave the Recent cache valid.
            foreach (var e in entries.Where(e => e.GigId == gigId && ids.Contains(e.Event.Id)))
            {
                change(e);
                Changed();
            }
        }

        /// <summary>
        /// work must run outside the gate, because the catch takes it to drop every entry of the
        /// gone gig; nothing is saved here.
        /// </summary>
        private async Task Gone(int gigId, Func<Task> work)
        {
            try
            {
                await work();
            }
            catch (ServerException e) when (e.Kind == ServerErrorKind.GigGone)
            {
                await Locked(() =>
                {
                    if (entries.RemoveAll(x => x.GigId == gigId) > 0)
                    {
                        Changed();
                    }
                });
            }
        }

        // Keeps only the newest Kept entries that are done with.
        private void Prune()
        {
            // With 53 done entries, the first three in list order are removed; entries that are
            // not yet done are never pruned.
            var done = entries.Where(e => e.Done).ToList();
            var prune = done.Take(Math.Max(0, done.Count - Kept)).ToHashSet();

            if (entries.RemoveAll(prune.Contains) > 0)
            {
                Changed();
            }
        }

        private void Changed()
        {
            changes++;
        }

        private void Save()
        {
            if (changes == savedAt)
            {
                return;
            }

            var data = JsonSerializer.SerializeToUtf8Bytes(entries, Json);

            // Identical bytes, such as after hiding an already hidden play, need no write but
            // still mark the state saved.
            if (written is not null && data.AsSpan().SequenceEqual(written))
            {
                savedAt = changes;
                return;
            }

            // On an I/O or access failure savedAt is not updated, so the next Save tries again
            // with the list as it is then.
            try
            {
                // GetFullPath gives a relative name a parent directory, so GetDirectoryName does
                // not return null.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);

                // Writing to a side file and then moving it over the old one leaves the previous
                // file in place if the write fails.
                var incoming = file + ".new";
                File.WriteAllBytes(incoming, data);
                File.Move(incoming, file, true);

                written = data;
                savedAt = changes;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// One play with its delivery state; every property except Done is written to the file.
        /// </summary>
        private sealed class Entry
        {
            public required PlayEvent Event { get; init; }

            public int? GigId { get; set; }

            public bool Sent { get; set; }

            public bool Hidden { get; set; }

            public bool HiddenOnServer { get; set; }

            public bool Removed { get; set; }

            public bool RemovedOnServer { get; set; }

            public bool NotTaken { get; set; }

            public int Refusals { get; set; }

            public DateTimeOffset? RetryAt { get; set; }

            public string? Refusal { get; set; }

            [JsonIgnore]
            public bool Done
            {
                get
                {
                    if (NotTaken)
                    {
                        return true;
                    }

                    if (Removed)
                    {
                        // A removed play that never went out needs no withdrawal, while one
                        // already sent stays pending until RemovedOnServer.
                        return !Sent || RemovedOnServer;
                    }

                    // A sent play is done only when the server's hidden flag matches the local
                    // one.
                    return Sent && Hidden == HiddenOnServer;
                }
            }
        }
    }
}

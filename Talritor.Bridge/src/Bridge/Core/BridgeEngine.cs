namespace Bridge.Core;

/// <summary>
/// The bridge at work, with the clock owned by a host.
/// <para/>
/// It is safe to tick, sync or refresh from anywhere: every change to its state
/// happens under one lane, and talking to the server happens one caller at a time.
/// </summary>
public sealed class BridgeEngine : IDisposable
{
    /// <summary>The longest wait between retries of a send that failed.</summary>
    static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The lane: every change to status happens while this is held, and the published copy is taken
    /// before it is let go.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Separate from the lane so a read can update the decks while a slow server call is in
    /// progress.
    /// </summary>
    readonly SemaphoreSlim talking = new(1, 1);
    readonly IDeckReading decks;
    readonly IGigServer server;
    readonly PlayQueue queue;
    readonly PlayDetector detector;
    readonly TimeSpan gigEvery;
    readonly TimeSpan noGigEvery;
    readonly TimeSpan idleGigEvery;
    readonly BridgeStatus status = new();
    int notAnswered;
    /// <summary>
    /// Replaced whole, never changed in place, so a reader never sees a half-updated status.
    /// </summary>
    volatile BridgeStatus published;

    // The moment of the last read, for a send that is given no time of its own.
    long clockTicks;
    // When the gig was last asked about, successful or not.
    DateTimeOffset? gigAskedAt;
    // How many times in a row sending has failed, and when a send is allowed again --
    // a server that is down is asked again on a growing delay rather than on every tick.
    int failures;
    DateTimeOffset? sendAfter;

    /// <param name="decks">Where the music is read from.</param>
    /// <param name="server">The server being talked to.</param>
    /// <param name="queue">Memory and the disk behind it.</param>
    /// <param name="detector">The rules about what counts as a song; the defaults when none is given.</param>
    /// <param name="sharing">Whether new plays are shared.</param>
    /// <param name="gigEvery">How often a gig that is really there is asked about.</param>
    /// <param name="noGigEvery">How often one that is not there is asked about.</param>
    /// <param name="idleGigEvery">How often one that is not there is asked about once the source has long stopped answering <em>and</em> there is nothing unsent.</param>
    public BridgeEngine(IDeckReading decks, IGigServer server, PlayQueue queue, PlayDetector? detector = null,
        bool sharing = true, TimeSpan? gigEvery = null, TimeSpan? noGigEvery = null, TimeSpan? idleGigEvery = null)
    {
        this.decks = decks;
        this.server = server;
        this.queue = queue;
        this.detector = detector ?? new PlayDetector();
        this.gigEvery = gigEvery ?? TimeSpan.FromSeconds(15);
        this.noGigEvery = noGigEvery ?? TimeSpan.FromSeconds(10);
        this.idleGigEvery = idleGigEvery ?? TimeSpan.FromSeconds(60);
        status.Sharing = sharing;
        // A copy, so the display never holds the object the lane keeps changing.
        published = status with { };
    }

    /// <summary>What the display shows — whatever was last published, always whole.</summary>
    public BridgeStatus Status => published;

    /// <summary>
    /// Forgets the gig and shows that it has ended. The lane belongs to the caller,
    /// so this is a plain method and never takes it.
    /// </summary>
    void ClearGig()
    {
        status.Gig = null;
        status.Server = ServerState.GigEnded;
    }

    /// <summary>Releases the deck reader if it holds anything.</summary>
    public void Dispose() => (decks as IDisposable)?.Dispose();

    async Task Turn(Func<Task> work)
    {
        await gate.WaitAsync();
        try
        {
            await work();
        }
        finally
        {
            // Published even when the work threw, so the display reflects whatever part of the
            // change was made.
            published = status with { };
            gate.Release();
        }
    }

    // one change under the lane — the common shape, without spelling out a Task-returning lambda every time
    Task Turn(Action work) => Turn(() => { work(); return Task.CompletedTask; });

    // One conversation with the server at a time: ticks, syncs and button presses wait
    // their turn. Reading the decks on its own does not wait for this.
    async Task Talking(Func<Task> work)
    {
        await talking.WaitAsync();
        try
        {
            await work();
        }
        finally
        {
            talking.Release();
        }
    }

    /// <summary>
    /// One pass, in order: ask the gig what is on, look at the decks, send.
    /// It is safe to call again while one is already running — the later call
    /// waits its turn.
    /// </summary>
    public Task TickAsync(DateTimeOffset now) => Talking(async () =>
    {
        await GigWhenDue(now);
        await Read(now);
        await Send(time: now);
    });

    public Task ReadAsync(DateTimeOffset now) => Read(now);

    public Task SyncAsync(DateTimeOffset now) => Talking(async () =>
    {
        await GigWhenDue(now);
        await Send(time: now);
    });

    async Task Read(DateTimeOffset now)
    {
        await Turn(async () =>
        {
            // Written atomically because Send reads it outside the lane.
            Interlocked.Exchange(ref clockTicks, now.UtcTicks);
            try
            {
                var snapshot = await decks.ReadAsync();
                // Any answer resets the count that GigWhenDue uses to slow its asking.
                notAnswered = 0;
                status.Source = SourceState.Connected;
                status.Program = snapshot.Program;
                var onAir = PlayDetector.OnAir(snapshot).ToHashSet();
                status.Decks = snapshot.Decks
                    .Where(d => d.Song is not null)
                    .Select(d => new DeckRow(d.Deck, d.Song!.Title ?? "Unknown song", d.Song.Artist,
                        d.Song.Bpm, d.Song.Key, onAir.Contains(d.Deck)))
                    .ToList();

                foreach (var played in detector.Observe(snapshot, now))
                {
                    // A play that repeats one already queued, or that arrives after the gig ended,
                    // is dropped rather than queued.
                    if (await queue.IsRepeatAsync(played) || status.Server.Kind == ServerStateKind.GigEnded)
                    {
                        continue;
                    }
                    // A play while sharing is off is still kept, just marked hidden.
                    await queue.AddAsync(played, status.Gig?.Id, !status.Sharing);
                }
            }
            catch (SourceException ex)
            {
                status.Source = ex.Error == SourceError.BadPassword ? SourceState.BadPassword : SourceState.NotRunning;
                // A wrong password is an answer, so it does not add to the count of silences.
                notAnswered = ex.Error == SourceError.BadPassword ? 0 : notAnswered + 1;
                status.Decks = Array.Empty<DeckRow>();
            }
            catch (Exception)
            {
                status.Source = SourceState.NotAnswering;
                notAnswered++;
                status.Decks = Array.Empty<DeckRow>();
            }
            // Refreshed even after a failed read, so the recent list stays current.
            status.Recent = await queue.RecentAsync(10);
        });
    }

    async Task GigWhenDue(DateTimeOffset now)
    {
        // a gig that is there is asked about every gigEvery, one that is not every noGigEvery
        var every = status.Gig is null ? noGigEvery : gigEvery;
        // with no gig, a source that has long stopped answering and nothing unsent, ask less often
        if (status.Gig is null && notAnswered > 30 && await queue.HasUnsentAsync() is false)
        {
            // Only after more than 30 reads in a row without an answer, and only when nothing
            // waits to be sent.
            every = idleGigEvery;
        }
        // The first pass always asks, since nothing has been asked yet.
        var due = gigAskedAt is null || now - gigAskedAt.Value >= every;
        if (!due)
        {
            return;
        }

        // recorded before the call rather than in its answer, so a gig that does not answer
        // is asked about on the same schedule as one that does
        gigAskedAt = now;
        // On a failed ask, gigAskedAt still holds now, so a failing server is not asked again
        // until the interval has passed.
        await RefreshGig();
    }

    /// <summary>
    /// Ask the server what the gig is right now, without waiting for the next time it is due.
    /// </summary>
    public Task RefreshGigAsync() => Talking(RefreshGig);

    async Task RefreshGig()
    {
        try
        {
            var gig = await server.GigAsync();
            await Turn(() =>
            {
                status.Gig = gig;
                if (gig is null)
                {
                    status.Server = ServerState.NoGig;
                }
                else if (failures == 0 || status.Server != ServerState.Offline)
                {
                    // While sends are failing and the server shows Offline, finding the gig does
                    // not hide that failure; the next good send clears it.
                    status.Server = ServerState.Connected;
                }
            });
        }
        catch (Exception ex)
        {
            // Status changes here only through the lane, because this runs outside it.
            await Turn(() => status.Server = State(ex));
        }
    }

    /// <summary>Send what is left of the current gig, then end it.</summary>
    public Task EndGigAsync() => Talking(async () =>
    {
        var gig = status.Gig;
        if (gig is null)
        {
            return;
        }

        // Forced past any retry wait, so the last plays are sent before the gig closes.
        await Send(force: true);
        try
        {
            await server.EndGigAsync(gig.Id);
        }
        catch (Exception ex)
        {
            await Turn(() => status.Server = State(ex));
            // The gig is kept when ending fails, so the end can be tried again.
            return;
        }
        await RefreshGig();
    });

    public Task SetSharingAsync(bool on) => Turn(() => status.Sharing = on);

    /// <summary>Hides the latest play and sends at once.</summary>
    public async Task HideCurrentAsync()
    {
        await Turn(async () =>
        {
            await queue.HideLatestAsync();
            status.Recent = await queue.RecentAsync(10);
        });
        // Taken after the lane is let go; holding the lane while waiting for talking could stall a
        // read.
        await Talking(() => Send(force: true));
    }

    /// <summary>Undoes the latest play and sends at once.</summary>
    public async Task UndoLastAsync()
    {
        await Turn(async () =>
        {
            await queue.UndoLatestAsync();
            status.Recent = await queue.RecentAsync(10);
        });
        await Talking(() => Send(force: true));
    }

    async Task Send(DateTimeOffset? time = null, bool force = false)
    {
        // one time for the whole pass: the caller's, else the last read's, else the clock
        var at = Interlocked.Read(in clockTicks);
        // clockTicks is zero only before the first read.
        var now = time ?? (at != 0 ? new DateTimeOffset(at, TimeSpan.Zero) : DateTimeOffset.Now);
        if (status.Gig is { } gig)
        {
            // Gives queued plays with no gig the current gig's id before sending.
            await queue.AdoptAsync(gig.Id, now);
        }
        // send when there is a gig or something unsent, and not before a retry is due unless forced
        var pending = await queue.HasUnsentAsync();
        // With no gig and nothing unsent there is nothing to do; a forced send skips the retry
        // wait.
        if ((status.Gig is not null || pending) && (force || sendAfter is null || now >= sendAfter.Value))
        {
            Flushed? flushed = null;
            Exception? failed = null;
            try
            {
                // Runs outside the lane so reads are not held up by the network.
                flushed = await queue.FlushAsync(server, now);
            }
            catch (Exception ex)
            {
                failed = ex;
            }
            await Turn(() =>
            {
                if (flushed is not null)
                {
                    failures = 0;
                    sendAfter = null;
                    if (flushed.Paused is { } paused)
                    {
                        // a pause arriving with the handover is taken as read
                        status.Paused = paused;
                    }
                    // a refusal is shown only when it is about the gig the bridge is on
                    if (flushed.Refused is { } refusal && status.Gig is { } refused && flushed.RefusedGig == refused.Id)
                    {
                        status.Server = ServerState.Refused(refusal);
                    }
                    else if (flushed.Talked && status.Gig is not null)
                    {
                        status.Server = ServerState.Connected;
                    }
                }
                else
                {
                    failures++;
                    // The wait grows with each failure in a row, starting from 1 second and never
                    // more than 15 seconds.
                    sendAfter = now + Retry.Delay(failures, TimeSpan.FromSeconds(1), LongestWait);
                    if (status.Gig is not null)
                    {
                        // show why the send failed; the music stays queued regardless
                        status.Server = State(failed!);
                    }
                }
            });
        }
        await Turn(async () =>
        {
            status.Recent = await queue.RecentAsync(10);
        });
    }

    static ServerState State(Exception error) => error switch
    {
        ServerException { Kind: ServerErrorKind.BadKey } => ServerState.BadKey,
        ServerException { Kind: ServerErrorKind.Refused } refused => ServerState.Refused(refused.Refusal),
        ServerException { Kind: ServerErrorKind.GigGone } => ServerState.NoGig,
        ServerException { Kind: ServerErrorKind.GigEnded } => ServerState.GigEnded,
        _ => ServerState.Offline,
    };
}

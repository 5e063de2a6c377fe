namespace Bridge.Core;

/// <summary>At most one pairing question in flight at a time.</summary>
public sealed class PairingQuestion
{
    /// <summary>
    /// 1 while a question is in flight, 0 when free; only the interlocked calls touch it.
    /// </summary>
    int inFlight;

    /// <summary>Whether a question may begin, taking the slot for it; false while one is
    /// already in flight.</summary>
    public bool TryAsk() => Interlocked.CompareExchange(ref inFlight, 1, 0) == 0;

    /// <summary>The slot is given back. Called once, when the question has decided.</summary>
    public void Done() => Interlocked.Exchange(ref inFlight, 0);
}

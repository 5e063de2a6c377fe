/*
 * Caches the result of ask for the keep span and recomputes it on the first read after that span
 * has passed. Reads go through one lock, so one instance never runs ask on two threads at once.
 */
namespace Bridge.Core;

public sealed class Remembered<T>(Func<T> ask, TimeSpan keep, Func<DateTimeOffset>? now = null)
{
    private readonly Func<T> ask = ask;
    private readonly TimeSpan keep = keep;
    private readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly System.Threading.Lock gate = new();
    private (T Value, DateTimeOffset Until)? kept;

    public T Get() => Value;

    public T Value
    {
        get
        {
            // The time is taken before waiting on the lock. With a keep of 5 seconds, a value
            // stored at 10 seconds is served to reads stamped before 15 seconds.
            var taken = now();
            using (gate.EnterScope())
            {
                if (kept is (var value, var until) && taken < until) return value;
                var fresh = ask();
                kept = (fresh, taken + keep);
                return fresh;
            }
        }
    }
}

namespace BridaRia.Core.Sounds;

// Picks the variant played for a series, never the one the same series played
// last time.
internal sealed class VariantPicker<TKey> where TKey : notnull
{
    private readonly Func<int, int> _pick;
    private readonly Dictionary<TKey, int> _last = new();

    public VariantPicker(Func<int, int>? pick = null) =>
        _pick = pick ?? SharedRandom.Next;

    // 0 when the series holds at most one variant. Otherwise any variant but
    // the last one played: a draw over count-1 that shifts draws at or past
    // the last one up by one.
    public int Next(TKey series, int count)
    {
        if (count <= 1) return 0;

        int pick;
        // last can be out of range if a later call passes a smaller count; the draw is then over
        // all variants.
        if (_last.TryGetValue(series, out var last) && last < count)
        {
            // Example: count 4, last 2: draws 0..2, and 2 becomes 3, giving 0, 1 or 3.
            pick = _pick(count - 1);
            if (pick >= last) pick++;
        }
        else
        {
            pick = _pick(count);
        }

        _last[series] = pick;
        return pick;
    }
}

internal static class SharedRandom
{
    private static readonly Random Source = new();

    public static int Next(int count)
    {
        // Random is not safe for concurrent use, so calls share one lock.
        lock (Source) return Source.Next(count);
    }
}

namespace BridaRia.Core.Sounds;

// The bundled pools of gym sounds, one per cue. A pool is the set of WAV files
// in the sounds directory named after its cue, either exactly or with a
// numbered suffix: racha.wav and racha-01.wav are both in the streak pool.
public sealed class SoundLibrary
{
    private const string Extension = ".wav";
    /// <summary>
    /// Every cue has an entry, possibly empty, so indexing by cue never misses.
    /// </summary>
    private readonly Dictionary<SoundCue, string[]> _files;
    private readonly VariantPicker<SoundCue> _picker;

    private SoundLibrary(Dictionary<SoundCue, string[]> files, Func<int, int>? pick) =>
        (_files, _picker) = (files, new VariantPicker<SoundCue>(pick));

    /// <summary>
    /// An empty path is not an existing directory, so every pool is empty.
    /// </summary>
    public static SoundLibrary Empty() => Load("");

    /// <summary>
    /// The extension is checked again after GetFiles, because a "*.wav" pattern can also match
    /// longer extensions such as ".wave". pick(n) must return 0..n-1; null uses the shared Random.
    /// </summary>
    public static SoundLibrary Load(string directory, Func<int, int>? pick = null)
    {
        // A missing directory leaves every pool empty. Each pool is ordered by
        // path, ignoring case.
        var all = Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.wav")
                .Where(path => Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase))
                .ToArray()
            : [];
        var files = new Dictionary<SoundCue, string[]>();
        // Runs over every cue, so each one gets a pool even with no files.
        foreach (SoundCue cue in Enum.GetValues(typeof(SoundCue)))
        {
            var name = SoundCues.FileName(cue);
            // Exact or variant-numbered.
            files[cue] = all.Where(path => Matches(Path.GetFileNameWithoutExtension(path), name))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        return new SoundLibrary(files, pick);
    }

    // Exactly the file or its numbered variants, never a sibling by prefix.
    private static bool Matches(string stem, string name) =>
        stem.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        stem.StartsWith(name + "-", StringComparison.OrdinalIgnoreCase);

    public int Count => _files.Values.Sum(options => options.Length);
    public int CountFor(SoundCue cue) => _files[cue].Length;

    // The next gym sound for a cue. It falls back through SoundCues.Fallback
    // while the cue's own pool is empty. Null when no pool on that path holds a
    // file.
    public string? Next(SoundCue cue)
    {
        SoundCue? candidate = cue;
        while (candidate is { } current)
        {
            var options = _files[current];
            // The picker is keyed on the pool actually used, so a cue falling back to the entry
            // pool shares the entry pool's memory of the last clip.
            if (options.Length > 0) return options[_picker.Next(current, options.Length)];
            // The chain ends in null (milestone to streak to entry), so the loop always stops.
            candidate = SoundCues.Fallback(current);
        }
        return null;
    }

    /// <summary>
    /// Example: "entrada 3, racha 0, ...".
    /// </summary>
    public string Describe() => string.Join(
        ", ", _files.Select(pair => $"{SoundCues.FileName(pair.Key)} {pair.Value.Length}"));
}

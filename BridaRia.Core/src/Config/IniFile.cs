/*
 * Reads INI files into section and key dictionaries that ignore case. Load checks that the file
 * exists, Decode turns its bytes into text, Parse builds the sections, and the Get methods read
 * values with fallbacks. A missing file produces an empty instance that still reports its path, so
 * every lookup on it returns its fallback.
 */
using System.Text;

namespace BridaRia.Core.Config;

/// <summary>
/// Small, forgiving INI reader. Missing files or keys simply return defaults.
/// </summary>
public sealed class IniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections;

    public string Path { get; }

    private IniFile(string path, Dictionary<string, Dictionary<string, string>> sections)
    {
        Path = path;
        _sections = sections;
    }

    public static IniFile Empty(string path = "") =>
        new(path, new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase));

    public static IniFile Load(string path)
    {
        if (!File.Exists(path))
        {
            return Empty(path);
        }

        return Parse(Decode(File.ReadAllBytes(path)), path);
    }

    // UTF-8 is tried first; a file saved in the local code page (accents in the
    // greeting, session names) still parses instead of losing those keys.
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Strict UTF-8 throws on invalid bytes, which triggers the Latin-1 retry; a leading byte-order
    /// mark is removed only on the UTF-8 path.
    /// </summary>
    internal static string Decode(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes)
                .TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Splits on \n and trims each line, which also drops the \r of Windows line endings. Only
    /// whole lines starting with ; or # are comments, so a ; after a value stays part of it. Keys
    /// before any header go to section "", and repeated headers merge into one section. A line with
    /// no = or starting with = is skipped, and only the first = separates key from value.
    /// </summary>
    public static IniFile Parse(string content, string path = "")
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = "";

        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            {
                continue;
            }

            if (line[0] == '[' && line[^1] == ']')
            {
                current = line[1..^1].Trim();
                if (!sections.ContainsKey(current))
                {
                    sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                continue;
            }

            var equals = line.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim();
            if (!sections.TryGetValue(current, out var section))
            {
                section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[current] = section;
            }

            // The first occurrence of a key wins.
            section.TryAdd(key, value);
        }

        return new IniFile(path, sections);
    }

    public string GetString(string section, string key, string fallback = "")
        => _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value)
            ? value
            : fallback;

    /// <summary>
    /// Parses only a leading sign and digits, so "30 dias" gives 30; empty, non-numeric, sign-only
    /// or out-of-range text returns the fallback.
    /// </summary>
    public int GetInt(string section, string key, int fallback = 0)
    {
        var text = GetString(section, key, "");
        if (text.Length == 0)
        {
            return fallback;
        }

        var length = 0;
        while (length < text.Length && (char.IsDigit(text[length]) || (length == 0 && (text[length] == '-' || text[length] == '+'))))
        {
            length++;
        }

        return int.TryParse(text[..length], out var value) ? value : fallback;
    }

    /// <summary>
    /// Any nonzero number is true; words such as true or yes are non-numeric and yield the
    /// fallback.
    /// </summary>
    public bool GetBool(string section, string key, bool fallback = false)
        => GetInt(section, key, fallback ? 1 : 0) != 0;

    public bool HasSection(string section) => _sections.ContainsKey(section);

    /// <summary>
    /// Returns a copy, so callers cannot change the parsed data; a missing section gives an empty
    /// dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSection(string section)
        => _sections.TryGetValue(section, out var values)
            ? new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

using System.Globalization;
using System.Text.RegularExpressions;
using BridaRia.Core.Config;
using BridaRia.Core.Sounds;

namespace BridaRia.Core.Engagement;

/// <summary>
/// Las frases con las que la terminal saluda, leídas de un archivo de texto.
/// </summary>
/// <remarks>
/// Las de respaldo viven en el código: mientras no haya archivo, la terminal dice <i>esto</i>.
/// No hace falta recompilar para cambiar las frases, solo el archivo.
/// </remarks>
public sealed class MotivationPhrases
{
    /// <summary>El nombre del archivo de frases que lee la terminal.</summary>
    public const string FileName = "frases.txt";

    /// <summary>Va donde dice el nombre del socio: "¡Vamos por otra, {nombre}!".</summary>
    public const string NamePlaceholder = "{nombre}";

    /// <summary>Largo máximo de una frase del archivo; las más largas se descartan.</summary>
    public const int MaxLength = 70;

    private const int Series = 0; // la serie junta variantes que no deben repetirse seguidas

    private readonly string[] _phrases;
    private readonly VariantPicker<int> _picker;

    private MotivationPhrases(string[] phrases, bool isCustom, Func<int, int>? pick)
    {
        _phrases = phrases;
        IsCustom = isCustom;
        _picker = new VariantPicker<int>(pick);
    }

    /// <summary>True cuando leyó el archivo; false cuando son las de respaldo.</summary>
    public bool IsCustom { get; }

    /// <summary>Cuántas frases tiene.</summary>
    public int Count => _phrases.Length;

    /// <summary>Las frases del archivo; las de respaldo si falta o no trae ninguna.</summary>
    public static MotivationPhrases Load(string path, Func<int, int>? pick = null)
    {
        // An empty path, a missing file or empty decoded content all lead to the built-in phrases.
        var content = path.Length > 0 && File.Exists(path) ? IniFile.Decode(File.ReadAllBytes(path)) : "";
        var phrases = content.Length > 0 ? Parse(content) : Array.Empty<string>();

        // A file that has only comments or over-long lines also counts as empty, so IsCustom is
        // false. _phrases is therefore never empty.
        return phrases.Length == 0 ? new MotivationPhrases(BuiltIn, false, pick) : new MotivationPhrases(phrases, true, pick);
    }

    private static string[] Parse(string content)
    {
        var phrases = new List<string>();

        // "#" y ";" empiezan un comentario. Las que se pasan de MaxLength se descartan.
        foreach (var raw in content.Split('\n'))
        {
            var phrase = raw.Trim();
            // Length is measured after trimming. A 71-character line is dropped whole, not cut.
            if (phrase.Length > 0 && phrase[0] != ';' && phrase[0] != '#' && phrase.Length <= MaxLength)
            {
                phrases.Add(phrase);
            }
        }

        return phrases.ToArray();
    }

    /// <summary>Una frase al azar, en mayúsculas, con el nombre del socio metido donde dice <c>{nombre}</c>.</summary>
    public string Next(string firstName)
    {
        // The name is trimmed first, so a name made only of spaces counts as missing.
        var phrase = Fill(_phrases[_picker.Next(Series, _phrases.Length)], firstName.Trim());
        // Uppercasing after the fill puts the name in capitals too.
        return phrase.ToUpper(Spanish);
    }

    private static string Fill(string template, string name)
    {
        // Matching ignores case, so "{NOMBRE}" is filled as well. The lambda keeps a "$" in a name
        // from being read as a substitution pattern.
        var filled = name.Length > 0
            ? Placeholder.Replace(template, _ => name)
            // Sin nombre no queda un hueco a medio hablar: "{nombre}, ¡hoy toca superarte!" sale "¡hoy toca superarte!".
            : CommaThenPlaceholder.Replace(PlaceholderThenComma.Replace(template, ""), "");

        // Collapses spaces left where the name was removed, then trims the ends.
        return Spaces.Replace(filled, " ").Trim();
    }

    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Regex Placeholder = new(Regex.Escape(NamePlaceholder), Options);
    private static readonly Regex PlaceholderThenComma = new(Regex.Escape(NamePlaceholder) + @"\s*,\s*", Options);
    /// <summary>
    /// The comma is optional, so a placeholder preceded only by spaces is removed too.
    /// </summary>
    private static readonly Regex CommaThenPlaceholder = new(@"\s*,?\s*" + Regex.Escape(NamePlaceholder), Options);
    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.CultureInvariant);

    // Las de respaldo: sin archivo la terminal sigue animando.
    private static readonly string[] BuiltIn =
    [
        "¡Vamos por otra, {nombre}!",
        "¡Hoy se entrena, {nombre}!",
        "{nombre}, ¡a darle con todo!",
        "¡Qué bueno verte, {nombre}!",
        "¡Un día más fuerte, {nombre}!",
        "{nombre}, la constancia es la clave",
        "¡A romperla, {nombre}!",
        "{nombre}, ¡hoy toca superarte!",
        "¡Buen entrenamiento, {nombre}!",
        "{nombre}, cada visita cuenta",
        "¡Tú puedes, {nombre}!",
        "¡Sigue así, {nombre}!"
    ];
}

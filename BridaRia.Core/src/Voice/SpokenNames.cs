using System.Globalization;
using System.Text;

namespace BridaRia.Core.Voice;

// How members' first names are spoken and written. The gym's own spellings,
// given to the constructor, come before the built-in list. The built-in list
// respells borrowed names so the voice reads them as pronounced. It also
// expands common abbreviations of first names ("Ma." is "María"). Accented
// names keep their accented spelling.
public sealed class SpokenNames
{
    /// <summary>
    /// A word longer than this is neither spoken nor written: both lookups then return an empty
    /// string instead of trying the next word.
    /// </summary>
    public const int MaxNameLength = 20;
    /// <summary>
    /// Own spellings longer than this are dropped in the constructor.
    /// </summary>
    private const int MaxSpokenLength = 40;

    /// <summary>
    /// Entries are skipped when the key has no letters or the spelling is blank or too long. Keys
    /// are compared in Key form, so "José" and "JOSE" collide and the later entry wins.
    /// </summary>
    public SpokenNames(IEnumerable<KeyValuePair<string, string>>? own = null)
    {
        foreach (var entry in own ?? [])
        {
            var key = Key(entry.Key);
            var spelled = (entry.Value ?? "").Trim();
            if (key.Length > 0 && spelled.Length > 0 && spelled.Length <= MaxSpokenLength)
                _own[key] = spelled;
        }
    }

    /// <summary>
    /// Counts accepted entries after duplicate keys merged.
    /// </summary>
    public int OwnCount => _own.Count;

    /// <summary>
    /// Curated spellings are looked up before the initial check, so an own spelling keyed on one
    /// letter is still honoured. Curated spellings come back as given, not title-cased.
    /// </summary>
    public string FirstName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "";

        // FormC keeps an accent composed with its letter; a loose combining mark is not a letter
        // and would split "José" into two words.
        foreach (var word in Words(Normalize(fullName, NormalizationForm.FormC)))
        {
            var key = Key(word);
            if (_own.TryGetValue(key, out var own) || BuiltIn.TryGetValue(key, out own))
                return own;
            // Single letters (initials) are skipped. A word too long to be a
            // name is not spoken at all.
            if (word.Length == 1) continue;
            // Only the first word that is not an initial counts; later words are never tried.
            return word.Length > MaxNameLength ? "" : TitleCase(word);
        }
        return "";
    }

    // The first name in its written spelling: "Cesar" becomes "César" and "Ma."
    // becomes "María". Names with no curated spelling come back title-cased.
    public static string WrittenFirstName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "";

        foreach (var word in Words(Normalize(fullName, NormalizationForm.FormC)))
        {
            // Uses only the static written map, so the gym's own spellings and the respellings
            // never reach the written form.
            if (Written.TryGetValue(Key(word), out var written)) return written;
            if (word.Length == 1) continue;
            return word.Length > MaxNameLength ? "" : TitleCase(word);
        }
        return "";
    }

    // Accented names spell themselves. The curated sets then map each of their
    // variants to its spelling, overriding an accented name with the same key.
    private static Dictionary<string, string> BuildMap(
        IEnumerable<(string Spoken, string Variants)> extra)
    {
        // Variants are used as keys unchanged, so they must already be in Key form (upper case,
        // unaccented letters) or they never match.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in Accented)
            map[Key(name)] = name;
        foreach (var (spoken, variants) in extra)
            foreach (var variant in variants.Split(' '))
                map[variant] = spoken;
        return map;
    }

    // Runs of letters. Apostrophes, hyphens and any other non-letter split a
    // name into several words.
    private static IEnumerable<string> Words(string text)
    {
        var word = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsLetter(c)) word.Append(c);
            else if (word.Length > 0)
            {
                yield return word.ToString();
                word.Clear();
            }
        }
        if (word.Length > 0) yield return word.ToString();
    }

    // Letters only, upper case, accents dropped: borrowed spellings vary in accents.
    private static string Key(string? text)
    {
        // Example: "María" and "maria" both become "MARIA".
        if (string.IsNullOrEmpty(text)) return "";
        var key = new StringBuilder(text.Length);
        // FormD splits an accent off its letter; the mark is not a letter, so it is dropped.
        foreach (var c in Normalize(text, NormalizationForm.FormD))
            if (char.IsLetter(c)) key.Append(char.ToUpperInvariant(c));
        return key.ToString();
    }

    /// <summary>
    /// Callers pass only non-empty words. Example: "JOSE" becomes "Jose", with no accent added.
    /// </summary>
    private static string TitleCase(string word) =>
        char.ToUpper(word[0], Spanish) + word[1..].ToLower(Spanish);

    private static string Normalize(string text, NormalizationForm form)
    {
        // Normalize throws ArgumentException on ill-formed text such as a lone surrogate; the text
        // is then used unnormalized.
        try { return text.Normalize(form); }
        catch (ArgumentException) { return text; }
    }

    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    // Given names whose written form carries an accent.
    private static readonly string[] Accented =
    [
        // Men.
        "José", "Jesús", "Ángel", "Andrés", "Adrián", "Ramón", "Raúl", "Rubén", "César",
        "Héctor", "Víctor", "Óscar", "Martín", "Joaquín", "Sebastián", "Fabián", "Julián",
        "Germán", "Hernán", "Iván", "Simón", "Tomás", "Nicolás", "Matías", "Elías",
        "Isaías", "Jeremías", "Zacarías", "Tobías", "Josías", "Josué", "Noé", "René",
        "Moisés", "Efraín", "Agustín", "Benjamín", "Valentín", "Fermín", "Crispín",
        "Serafín", "Félix", "Álvaro", "Máximo", "Lázaro", "Darío", "Aarón", "Gastón",
        "León", "Salomón", "Román", "Adán", "Damián", "Tristán", "Bastián", "Elián",
        "Froylán", "Froilán", "Efrén", "Jonás", "Saúl", "Cristóbal", "Aníbal", "Néstor",
        "Édgar", "Óliver", "Wálter", "Élmer", "Wílmer", "Héber", "Éder", "Ábner", "Áxel",
        "Álex", "Érick", "Érik", "Éric", "Jerónimo", "Gerónimo", "Hipólito", "Cándido",
        "Plácido", "Teófilo", "Bartolomé", "Cuauhtémoc", "Elí", "Eliú", "Esaú", "Isaí",
        "Nahúm",
        // Women.
        "María", "Sofía", "Lucía", "Rocío", "Mónica", "Verónica", "Angélica", "Inés", "Belén",
        "Ángela", "Ángeles", "Bárbara", "Débora", "Fátima", "Úrsula", "América", "Génesis",
        "Penélope", "Concepción", "Asunción", "Encarnación", "Corazón", "Estefanía",
        "Rosalía", "Eloísa", "Thalía", "Talía", "Aída", "Noemí", "Nohemí", "Rubí",
        "Saraí", "Sarahí", "Analí", "Magalí", "Anahí", "Aidé", "Haydée", "Mayté",
        "Maité", "Salomé", "Desiré", "Jazmín", "Yazmín", "Yasmín", "Marlén", "Marián",
        "Míriam", "Íngrid", "Ástrid", "Xóchitl",
    ];

    // Common abbreviations of first names, keyed on the abbreviation.
    private static readonly (string Spoken, string Variants)[] Abbreviated =
    [
        ("María", "MA"), ("Guadalupe", "GPE"), ("Francisco", "FCO"),
    ];

    // Borrowed spellings respelled so the voice reads them as pronounced,
    // keyed on the unaccented upper-case variants.
    private static readonly (string Spoken, string Variants)[] Respelled =
    [
        ("Míriam", "MYRIAM"),
        ("Jazmín", "JASMIN"),
        ("Magalí", "MAGALY"),
        ("Analí", "ANALY"),
        ("Yésica", "JESSICA JESICA YESSICA YESICA"),
        ("Yénifer", "JENNIFER JENIFER JENNIFFER YENIFER YENNIFER"),
        ("Yónatan", "JONATHAN JONATAN JHONATAN JOHNATAN JHONATHAN YONATAN YONATHAN"),
        ("Yon", "JOHN JHON"), ("Yoni", "JOHNNY JHONNY JHONY"), ("Yóshua", "JOSHUA"),
        ("Yeison", "JASON JEISON JAYSON YEISON"),
        ("Yaquelín", "JACQUELINE JAQUELINE JAQUELIN JACKELINE JAKELINE YAQUELIN YAQUELINE"),
        ("Yoselín", "JOCELYN JOSELYN JOSELIN JOSELINE JOCELIN YOSELIN YOCELIN"),
        ("Yovani", "GIOVANNI GIOVANNY GIOVANI GEOVANNI GEOVANNY GEOVANI JOVANI JOVANY JOVANNI YOVANI YOVANNI"),
        ("Yovana", "GIOVANNA GIOVANA GEOVANNA GEOVANA YOVANA"),
        ("Yanet", "JEANETTE JEANETH JANETH JANET YANETH"),
        // Anglicized spellings.
        ("Michel", "MICHELLE MICHELL"), ("Nicol", "NICOLE NICOLLE"),
        ("Cristian", "CHRISTIAN CRISTHIAN CHRISTHIAN KRISTIAN"),
        ("Crístofer", "CHRISTOPHER CRISTOPHER CRISTOFER CHRISTOFER KRISTOPHER"),
        ("Estéfani", "STEPHANIE STEPHANY STEFANY STEFANIE ESTEFANY ESTEFANI ESTEPHANIE ESTEPHANY"),
        ("Estiven", "STEVEN STIVEN STEEVEN ESTIVEN"), ("Émili", "EMILY EMILI EMILIE"),
        ("Évelin", "EVELYN EVELIN EVELINE"),
        ("Deisi", "DAISY DEYSI DEISY DAYSI"),
        ("Lesli", "LESLIE LESLY LESLEY"),
        ("Natali", "NATALIE NATHALIE NATALY NATHALY"),
        ("Kímberli", "KIMBERLY KIMBERLI KIMBERLEY"),
        ("Cáterin", "KATHERINE KATHERIN KATERIN KATHERYN CATHERINE CATHERIN"),
        ("Brítani", "BRITANY BRITTANY BRITANI BRITHANY"),
        ("Mélani", "MELANIE MELANY MELANI"), ("Ántoni", "ANTHONY ANTONY ANTHONI"),
        ("Wíliam", "WILLIAM WILIAM"), ("Máicol", "MICHAEL MAICOL MAYKOL MAIKOL"),
        ("Brayan", "BRYAN BRIAN"),
        ("Alexánder", "ALEXANDER"),
        ("Ivet", "IVETTE IVETH YVETTE IVET"),
        ("Liset", "LIZETTE LIZETH LIZET LISSETTE LISSETH LISETH"),
        ("Arlet", "ARLETTE ARLETH"), ("Anet", "ANNETTE ANETTE ANETH"),
    ];

    /// <summary>
    /// Keyed on Key form. The static maps below must stay after the name lists: static initializers
    /// run in declaration order and would otherwise read null arrays.
    /// </summary>
    private readonly Dictionary<string, string> _own = new(StringComparer.Ordinal);

    // Written spellings: accented names and expanded abbreviations.
    private static readonly Dictionary<string, string> Written = BuildMap(Abbreviated);

    // Spoken spellings add the respelled borrowed names.
    private static readonly Dictionary<string, string> BuiltIn =
        BuildMap(Abbreviated.Concat(Respelled));
}

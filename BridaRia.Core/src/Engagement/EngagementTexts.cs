using System.Globalization;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Engagement;

/// <summary>
/// Los textos que ven los socios en el recuadro, separados para poder revisarlos sin tocar
/// el código que lo arma. Están en mayúsculas porque es como se ven.
/// </summary>
public static class EngagementTexts
{
    /// <summary>
    /// Fixed to es-MX so month abbreviations and uppercasing do not depend on the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");
    private static readonly string[] Medals = ["BRONCE", "PLATA", "ORO", "DIAMANTE"];

    private const string MilestonePraise = "LOGRO ALCANZADO  •  SIGUE ASÍ";

    /// <summary>"¡MEDALLA DE BRONCE!" y así según el nivel.</summary>
    public static string MilestoneTitle(int level) => "¡" + MedalName(level) + "!";

    /// <summary>La felicitación del logro, con el nombre del socio si se conoce.</summary>
    public static string MilestoneDetail(string firstName)
    {
        // An empty name gives the praise alone, with no trailing comma.
        if (firstName.Length == 0)
        {
            return MilestonePraise;
        }

        return MilestonePraise + ", " + Upper(firstName);
    }

    /// <summary>"TU ASISTENCIA POR SEMANA" mientras no alcanza la meta, y "¡META DE LA SEMANA CUMPLIDA!" después.</summary>
    public static string ChartCaption(AccessEngagement engagement) =>
        engagement.GoalReached ? "¡META DE LA SEMANA CUMPLIDA!" : "TU ASISTENCIA POR SEMANA";

    /// <summary>"VENCE EL 14-JUN": el día y la abreviatura del mes en español, sin punto y en mayúsculas.</summary>
    public static string ExpiresThisMonth(DateTime expiration) =>
        "VENCE EL " + expiration.ToString("dd-MMM", Spanish).Replace(".", "").ToUpperInvariant();

    /// <summary>El nombre de la medalla y el glifo para la tarjeta; vacíos si no hay logro.</summary>
    public static (string Name, string GlyphName) CardTag(AccessEngagement engagement) =>
        engagement.HasMilestone
            ? (MedalName(engagement.MilestoneLevel), "Star")
            : ("", "");

    /// <summary>
    /// The level is clamped to 1..4: 0 or less gives BRONCE, and 6 gives DIAMANTE.
    /// </summary>
    private static string MedalName(int level) => "MEDALLA DE " + Medals[Math.Max(1, Math.Min(level, Medals.Length)) - 1];

    private static string Upper(string text) => text.ToUpper(Spanish);
}

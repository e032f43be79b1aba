using System.Globalization;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Sounds;

namespace BridaRia.Core.Voice;

/// <summary>
/// What the reader says about renewal, and when: silent unless the member is invited to
/// renew, a countdown while the membership is still active, and the expired/no-sessions
/// line when the membership has run out. Employees are never told.
/// </summary>
public sealed class RenewalVoiceScript
{
    /// <summary>
    /// The es-MX culture formats the day count and upper-cases the first letter when there is no
    /// name.
    /// </summary>
    private static readonly CultureInfo Spanish = CultureInfo.GetCultureInfo("es-MX");

    private enum Line { LastDay, Tomorrow, Days, Expired, NoSessions }

    private static readonly Dictionary<Line, string[]> Lines = new()
    {
        [Line.LastDay] = ["hoy es el último día de tu membresía. Pasa a recepción a renovarla.",
                          "tu membresía vence hoy. Renuévala en recepción."],
        [Line.Tomorrow] = ["tu membresía vence mañana. Pasa a recepción a renovarla.",
                           "mañana vence tu membresía. Renuévala en recepción."],
        [Line.Days] = ["tu membresía vence en {0} días. Pasa a recepción a renovarla.",
                       "te quedan {0} días de membresía. Renuévala en recepción.",
                       "tu membresía vence en {0} días. Te esperamos en recepción."],
        [Line.Expired] = ["tu membresía está vencida. Pasa a recepción a renovarla.",
                          "tu membresía ya venció. Te esperamos en recepción."],
        [Line.NoSessions] = ["ya no tienes sesiones. Pasa a recepción a renovarlas.",
                             "se terminaron tus sesiones. Renuévalas en recepción."],
    };

    private readonly SpokenNames _names;
    private readonly VariantPicker<Line> _picker;

    public RenewalVoiceScript(SpokenNames names, Func<int, int>? pick = null)
    {
        _names = names;
        _picker = new VariantPicker<Line>(pick);
    }

    /// <summary>The line to speak for one attendance, or null when the reader stays silent.</summary>
    public string? For(AccessResult result)
    {
        var line = LineFor(result);
        if (line == null) return null;
        var lines = Lines[line.Value];
        // Only the Days lines contain {0}. The other lines ignore DaysLeft.
        var text = string.Format(Spanish, lines[_picker.Next(line.Value, lines.Length)], result.DaysLeft);
        var first = _names.FirstName(result.Member.Name);
        // With no first name, the line is spoken on its own, capitalised, instead of after "Name,
        // ".
        if (first.Length == 0) return char.ToUpper(text[0], Spanish) + text[1..];
        return first + ", " + text;
    }

    /// <summary>Whether the script has a line for this result.</summary>
    public static bool Applies(AccessResult result) => LineFor(result) != null;

    private static Line? LineFor(AccessResult result)
    {
        if (result.Member.IsEmployee) return null;   // employees don't renew
        // A countdown requires both access granted and the renewal invitation.
        var countdown = result.IsGranted && AccessHighlights.InvitesToRenew(result);
        return result.Decision.Basis switch
        {
            AccessBasis.ExpiredMembership => Line.Expired,
            AccessBasis.NoSessions => Line.NoSessions,
            AccessBasis.GracePeriod when countdown => Line.Expired,
            AccessBasis.ActiveMembership when countdown =>
                result.DaysLeft switch { 0 => Line.LastDay, 1 => Line.Tomorrow, _ => Line.Days },
            _ => null
        };
    }
}

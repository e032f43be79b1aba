using BridaRia.Core.Domain;

namespace BridaRia.Core.Engagement;

/// <summary>
/// Elige qué motivo resaltar en pantalla después de una pasada. Si un socio cumple varias cosas,
/// manda la de más arriba: el cumpleaños, luego la renovación, luego volver tras faltar, el logro,
/// la racha y al final la motivación.
/// </summary>
public static class AccessHighlights
{
    public static AccessHighlight For(AccessResult result)
    {
        // Denied wins over everything, employees included.
        if (!result.IsGranted)
        {
            return AccessHighlight.Denied;
        }

        // el personal no lleva resaltado
        if (result.Member.IsEmployee)
        {
            return AccessHighlight.None;
        }

        if (result.Celebration.IsBirthday)
        {
            return AccessHighlight.Birthday;
        }

        // Lo que pide acción manda sobre los logros: un logro no se le cuelga a quien debe pagar.
        if (result.PendingWaiver || result.Tone is AccessTone.Warning or AccessTone.Urgent)
        {
            return AccessHighlight.Renewal;
        }

        var engagement = result.Engagement;

        // Comeback outranks milestone: a returning member who also reaches a milestone sees the
        // comeback.
        if (engagement.IsComeback)
        {
            return AccessHighlight.Comeback;
        }

        if (engagement.HasMilestone)
        {
            return AccessHighlight.Milestone;
        }

        if (result.Celebration.HasStreak)
        {
            return AccessHighlight.Streak;
        }

        // Sin estadísticas no hay nada que decir y el recuadro se queda fuera.
        return engagement.HasStats ? AccessHighlight.Motivation : AccessHighlight.None;
    }

    /// <summary>Si al socio le toca el recuadro de racha esta vez: entrena seguido y no vuelve de una ausencia larga.</summary>
    public static bool ShowsStreak(AccessResult result) =>
        result.IsGranted && !result.Member.IsEmployee && result.Celebration.HasStreak && !result.Engagement.IsComeback;

    /// <summary>
    /// Unlike For, this ignores higher-ranked highlights, so it can be true when For returns
    /// Birthday or Renewal.
    /// </summary>
    public static bool ShowsMilestone(AccessResult result) =>
        result.IsGranted && !result.Member.IsEmployee && result.Engagement.HasMilestone;

    /// <summary>Si al socio le toca la invitación a renovar.</summary>
    public static bool InvitesToRenew(AccessResult result) =>
        For(result) == AccessHighlight.Renewal && result.Tone is AccessTone.Warning or AccessTone.Urgent;
}

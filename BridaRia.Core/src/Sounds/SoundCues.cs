using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;

namespace BridaRia.Core.Sounds;

// Which bundled sound an access result plays. It is derived from
// AccessHighlights, so the sound follows the highlight the result shows.
public static class SoundCues
{
    /// <summary>
    /// The milestone check runs before the highlight switch, so the switch never decides a
    /// milestone result.
    /// </summary>
    public static SoundCue For(AccessResult result)
    {
        // A milestone takes precedence over every other highlight.
        if (AccessHighlights.ShowsMilestone(result)) return SoundCue.Milestone;

        // Any highlight not listed plays the plain entry sound.
        return AccessHighlights.For(result) switch
        {
            // A denial never plays a cheerful cue.
            AccessHighlight.Denied => SoundCue.Denied,
            AccessHighlight.Birthday => SoundCue.Birthday,
            AccessHighlight.Renewal => AccessHighlights.InvitesToRenew(result) ? SoundCue.Renewal : SoundCue.Entry,
            AccessHighlight.Comeback => SoundCue.Comeback,
            AccessHighlight.Streak => SoundCue.Streak,
            _ => SoundCue.Entry,
        };
    }

    // The file stem of each cue's pool.
    public static string FileName(SoundCue cue) => cue switch
    {
        SoundCue.Streak => "racha",
        SoundCue.Birthday => "cumple",
        SoundCue.Renewal => "renovar",
        SoundCue.Denied => "denegado",
        SoundCue.Comeback => "regreso",
        SoundCue.Milestone => "logro",
        _ => "entrada",
    };

    // The cue that serves an empty pool, or null where none does.
    public static SoundCue? Fallback(SoundCue cue) => cue switch
    {
        // A return and a streak under the entry sound; a milestone under its simpler sibling.
        SoundCue.Comeback => SoundCue.Entry,
        SoundCue.Streak => SoundCue.Entry,
        SoundCue.Milestone => SoundCue.Streak,
        _ => null,
    };
}

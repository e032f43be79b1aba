namespace BridaRia.Core.Sounds;

/// <summary>Audio cues played on an access.</summary>
public enum SoundCue
{
    /// <summary>
    /// Entry is the zero value and therefore the default cue.
    /// </summary>
    Entry,
    Streak,
    Birthday,
    Renewal,
    Denied,
    Comeback,
    Milestone,
}

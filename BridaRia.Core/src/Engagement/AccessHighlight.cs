namespace BridaRia.Core.Engagement;

/// <summary>
/// One-off highlight attached to an access.
/// </summary>
public enum AccessHighlight
{
    /// <summary>
    /// None is the zero value, so a default field means no highlight.
    /// </summary>
    None,
    Denied,
    Birthday,
    Renewal,
    Comeback,
    Milestone,
    Streak,
    Motivation,
}

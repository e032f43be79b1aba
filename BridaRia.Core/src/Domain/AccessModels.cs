namespace BridaRia.Core.Domain;

/// <summary>Why a member is allowed to enter while verifying their membership validity.</summary>
public enum AccessBasis
{
    /// <summary>
    /// Other is the zero value, so an unset AccessBasis reads as Other.
    /// </summary>
    Other,
    ActiveMembership,
    GracePeriod,
    ExpiredMembership,
    NoSessions,
}

/// <summary>Colour of the result screen.</summary>
public enum AccessTone
{
    /// <summary>
    /// Green is the zero value and therefore the default tone.
    /// </summary>
    Green,
    Warning,
    Urgent,
    Denied,
    Employee,
    Comeback,  // away for the absence threshold — welcomed back
}

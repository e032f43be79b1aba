namespace BridaRia.Core.Domain;

/// <summary>
/// Lo que se decidió en una pasada: si entra, el mensaje que se le muestra y cuánto tiempo.
/// </summary>
public sealed record AccessDecision(bool IsGranted, string Message, int DisplayMilliseconds)
{
    /// <summary>Por qué se decidió así; <see cref="AccessBasis.Other"/> si no se indica.</summary>
    public AccessBasis Basis { get; init; }

    /// <summary>
    /// Basis is Other unless the caller gives one.
    /// </summary>
    public static AccessDecision Grant(string message, int displayMilliseconds, AccessBasis basis = AccessBasis.Other) =>
        new(true, message, displayMilliseconds) { Basis = basis };

    public static AccessDecision Deny(string message, int displayMilliseconds, AccessBasis basis = AccessBasis.Other) =>
        new(false, message, displayMilliseconds) { Basis = basis };
}

/// <summary>
/// Lo que se festeja en una entrada buena: el cumpleaños y la racha de días activos en los
/// últimos 30 días.
/// </summary>
public sealed record AccessCelebration(bool IsBirthday, int ActiveDaysLast30, int StreakThresholdDays)
{
    /// <summary>
    /// Strictly greater: a threshold of 12 needs 13 active days. A threshold of 0 or less disables
    /// the streak.
    /// </summary>
    public bool HasStreak => StreakThresholdDays > 0 && ActiveDaysLast30 > StreakThresholdDays;

    public bool Any => IsBirthday || HasStreak;

    /// <summary>
    /// No birthday and threshold 0, so HasStreak and Any are false.
    /// </summary>
    public static readonly AccessCelebration None = new(false, 0, 0);
}

/*
 * Maps a date's DayOfWeek to the two weekday numbers the rule checks pass to the repository.
 */
namespace BridaRia.Core.Rules;

/// <summary>
/// The two weekday encodings the database uses. Both count Monday as 0: the routine-restriction
/// table counts Sunday as 6, while the class-schedule column counts Sunday as 7. Getting either
/// wrong admits or refuses a member on the wrong day.
/// </summary>
public static class WeekdayCodes
{
    /// <summary>
    /// DayOfWeek counts Sunday as 0, so adding 6 modulo 7 maps Sunday to 6 and Monday to 0.
    /// </summary>
    public static int MySql(DateTime date) => ((int)date.DayOfWeek + 6) % 7;

    public static int Discipline(DateTime date)
    {
        var value = (int)date.DayOfWeek - 1;
        return value >= 0 ? value : 7;
    }
}

using BridaRia.Core.Domain;

namespace BridaRia.Core.Engagement;

/// <summary>
/// Arma el recuadro de asistencia a partir de las visitas guardadas.
/// El día en curso cuenta aunque su fila todavía no se haya guardado: la lista trae las anteriores
/// y hoy se clasifica sobre la marcha.
/// </summary>
public static class EngagementCalculator
{
    /// <summary>Cuántas semanas muestra la gráfica, una barra por semana, terminando en la actual.</summary>
    public const int ChartWeeks = 6;

    private const int DaysPerWeek = 7;

    public static AccessEngagement Compute(IEnumerable<DateTime> visits, DateTime now, EngagementOptions options)
    {
        var today = now.Date;

        // Un día con dos pasadas registradas es una sola visita, y las fechas pueden traer hora;
        // por eso se recortan a días y se reúnen. Lo posterior a hoy no cuenta.
        var previousDays = new HashSet<DateTime>(visits.Select(visit => visit.Date).Where(day => day <= today));
        // Remove returns true when today was already stored, which marks this as a repeat pass
        // today.
        var earlierToday = previousDays.Remove(today);

        // El total son los días anteriores más el de hoy.
        var total = previousDays.Count + 1;
        // Today always counts once; for example, 4 earlier days plus today gives 5. A negative
        // goal becomes 0.
        var baseRow = new AccessEngagement(total, Math.Max(0, options.WeeklyGoal))
        {
            Weeks = WeeklyDays(previousDays, today)
        };

        // Solo la primera pasada del día cuenta para la ausencia y los logros: un socio no puede
        // colgarse logros repitiendo pasadas.
        if (earlierToday)
        {
            // A repeat pass keeps the total and the chart but has no first-visit flag, absence or
            // milestone.
            return baseRow;
        }

        // Gap since the last earlier visit; a Monday visit seen on Thursday gives 3. With no
        // earlier visits the gap is 0, so a first-ever visit is never a comeback.
        var daysAway = previousDays.Count == 0 ? 0 : (today - previousDays.Max()).Days;
        // With milestones [10, 50, 10, 100] and a total of 50, the level is 2, because Distinct
        // drops the repeated 10.
        var level = MilestoneLevel(options.Milestones, total);

        return baseRow with
        {
            IsFirstVisitToday = true,
            DaysAway = options.AbsenceDays > 0 && daysAway >= options.AbsenceDays ? daysAway : 0,
            Milestone = level > 0 ? total : 0,
            MilestoneLevel = level
        };
    }

    /// <summary>Días visitados en cada una de las últimas <see cref="ChartWeeks"/> semanas, de lunes a domingo; hoy cuenta en la última.</summary>
    private static IReadOnlyList<int> WeeklyDays(HashSet<DateTime> previousDays, DateTime today)
    {
        var thisMonday = today.AddDays(-DaysSinceMonday(today));
        var days = new int[ChartWeeks];

        for (var index = 0; index < ChartWeeks; index++)
        {
            // Index 0 is the oldest week. With 6 weeks it starts 35 days before this Monday, and
            // the last index is the current week.
            var monday = thisMonday.AddDays(-DaysPerWeek * (ChartWeeks - 1 - index));
            var nextMonday = monday.AddDays(DaysPerWeek);
            days[index] = previousDays.Count(day => day >= monday && day < nextMonday);
        }

        // Lo que entrena hoy se suma a la última barra.
        days[ChartWeeks - 1]++;
        return days;
    }

    // Solo hay logro el día en que el total llega justo a uno; el nivel es cuántos logros distintos lleva.
    private static int MilestoneLevel(IReadOnlyList<int> milestones, int total) =>
        !milestones.Contains(total) ? 0 : milestones.Distinct().Count(milestone => milestone <= total);

    /// <summary>
    /// DayOfWeek has Sunday as 0, so Sunday gives (0+6)%7 = 6 and Monday gives 0.
    /// </summary>
    private static int DaysSinceMonday(DateTime day) => ((int)day.DayOfWeek + DaysPerWeek - 1) % DaysPerWeek;
}

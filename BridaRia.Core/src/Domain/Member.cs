using System.Collections.Generic;

namespace BridaRia.Core.Domain;

/// <summary>Socio del gimnasio.</summary>
public sealed record Member(
    long IdSocio,
    int IdSucursal,
    int IdFamiliar,
    bool IsEmployee,
    string? Name,
    string? Code,
    DateTime ExpirationDate)
{
    /// <summary>Socio sin huella agregada.</summary>
    public bool HasNoFingerprint { get; init; }

    /// <summary>Tiene casillero asignado.</summary>
    public bool HasLocker { get; init; }

    /// <summary>Vencimiento del casillero.</summary>
    public DateTime LockerExpirationDate { get; init; } = NoExpiration;

    /// <summary>Mostrado con su código de socio.</summary>
    public string? DisplayName => $"{Code}-{Name}";

    /// <summary>Iniciales para el avatar de la pantalla: dos iniciales con ≥2 palabras, una con solo 1, "?" sin nombre.</summary>
    public string Initials {
        get {
            // A null name counts as empty, and only spaces split words, with runs of spaces
            // dropped: "  ana   ruiz " gives two words and "AR".
            var words = (Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every word is non-empty after RemoveEmptyEntries, so [..1] cannot throw. Only the
            // first two words are used: "Ana Maria Ruiz" gives "AM".
            return words.Length switch {
                0 => "?",
                1 => words[0][..1].ToUpperInvariant(),
                _ => (words[0][..1] + words[1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>Fecha-valor sin vencimiento.</summary>
    public static readonly DateTime NoExpiration = new(1980, 1, 1);
}

/// <summary>Compromiso de gimnasio de un socio.</summary>
public sealed record AccessEngagement(int TotalVisits, int WeeklyGoal)
{
    /// <summary>Socio sin estadísticas: sin totales, sin meta ni hitos.</summary>
    public static readonly AccessEngagement None = new(0, 0);

    /// <summary>Visitas por semana: la vigente al final.</summary>
    public IReadOnlyList<int> Weeks { get; init; } = [];

    /// <summary>La visita a la que se dio este acceso fue la primera del día.</summary>
    public bool IsFirstVisitToday { get; init; }

    /// <summary>Días desde su visita anterior.</summary>
    public int DaysAway { get; init; }

    /// <summary>Número de visita festejable recién alcanzado; 0 si no.</summary>
    public int Milestone { get; init; }

    /// <summary>Nivel de entusiasmo del hito.</summary>
    public int MilestoneLevel { get; init; }

    /// <summary>Visitas de la semana en curso (última de <c>Weeks</c>).</summary>
    public int VisitsThisWeek => Weeks.Count == 0 ? 0 : Weeks[^1];

    /// <summary>Volvió tras faltar al menos un día.</summary>
    public bool IsComeback => DaysAway > 0;

    /// <summary>Alcanzó un hito de visitas.</summary>
    public bool HasMilestone => Milestone > 0;

    /// <summary>El socio tiene estadísticas para mostrar.</summary>
    public bool HasStats => TotalVisits > 0;

    /// <summary>El gimnasio asignó objetivo semanal.</summary>
    public bool HasWeeklyGoal => WeeklyGoal > 0;

    /// <summary>La semana en curso alcanzó el objetivo.</summary>
    public bool GoalReached => HasWeeklyGoal && VisitsThisWeek >= WeeklyGoal;
}

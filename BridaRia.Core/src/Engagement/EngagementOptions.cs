namespace BridaRia.Core.Engagement;

/// <summary>
/// Ajustes del recuadro de asistencia: desde cuántos días de ausencia se saluda el regreso,
/// la meta semanal y los totales de visitas que dan logro.
/// </summary>
public sealed record EngagementOptions(int AbsenceDays, int WeeklyGoal, IReadOnlyList<int> Milestones);

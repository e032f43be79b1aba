namespace BridaRia.Core.Web;

/// <summary>Estados de una persona en la copia local.</summary>
public static class LocalStatus
{
    /// <summary>Dado de baja: las consultas de <see cref="LocalStore"/> lo dejan fuera.</summary>
    public const int Withdrawn = 2;
}

/// <summary>Socio en la copia local.</summary>
public sealed record LocalMember(
    long Id,
    int IdSucursal,
    string Name,
    string Code,
    string Card,
    string Phone,
    int Status,
    DateTime? Expires,
    string? EntryTime,
    string? ExitTime,
    int? Sessions,
    DateTime? BirthDate,
    bool SignedWaiver,
    string? PhotoPath);

/// <summary>Empleado en la copia local.</summary>
public sealed record LocalEmployee(long Id, string Name, string Card, int Status, string? PhotoPath);

/// <summary>Huella en la copia local.</summary>
public sealed record LocalTemplate(bool IsEmployee, long Id, int IdSucursal, int IdFamiliar, int Priority, byte[] Data);

/// <summary>Visita tomada en este equipo que espera subir al servidor.</summary>
public sealed record PendingVisit(string Uid, bool IsEmployee, long Id, DateTime At, bool TookSession);

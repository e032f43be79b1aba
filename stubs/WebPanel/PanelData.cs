// Stand-in for the gym's web panel: the rows it keeps, read from panel.json at start and then
// kept in memory.

using System.Text.Json.Serialization;

namespace BridaRia.WebPanel;

public sealed class PanelData
{
    public string Gimnasio { get; set; } = "";
    public string Sucursal { get; set; } = "";
    public string? LogoVersion { get; set; }
    public string? Logo { get; set; }
    public List<Station> Lectores { get; set; } = [];
    public List<MemberRow> Socios { get; set; } = [];
    public List<EmployeeRow> Empleados { get; set; } = [];
    public List<VisitRow> Visitas { get; set; } = [];
    /// <summary>Days each member visited before the history the panel keeps, by member id.</summary>
    public Dictionary<long, int> DiasAnteriores { get; set; } = [];
    public List<TemplateRow> Huellas { get; set; } = [];
    public Dictionary<string, string> Fotos { get; set; } = [];
    public TwilioAccount Twilio { get; set; } = new();
}

/// <summary>A station allowed to call the panel.</summary>
public sealed class Station
{
    public string Sn { get; set; } = "";
    public string Token { get; set; } = "";
    public bool Enrolador { get; set; }
    public bool ClienteLigero { get; set; }
}

public sealed class MemberRow
{
    public long Id { get; set; }
    public int IdSucursal { get; set; }
    public string Nombre { get; set; } = "";
    public string Codigo { get; set; } = "";
    public string Tarjeta { get; set; } = "";
    public string Telefono { get; set; } = "";
    public int Status { get; set; }
    public string? Vence { get; set; }
    public string? HoraEntrada { get; set; }
    public string? HoraSalida { get; set; }
    public int? Sesiones { get; set; }
    public string? Nacimiento { get; set; }
    public bool Responsiva { get; set; }
    public string? Foto { get; set; }

    /// <summary>The change count at its last change, for the incremental roster.</summary>
    [JsonIgnore]
    public long Version { get; set; }
}

public sealed class EmployeeRow
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Tarjeta { get; set; } = "";
    public int Status { get; set; }
    public string? Foto { get; set; }
}

public sealed class VisitRow
{
    public long IdVisita { get; set; }
    public bool EsEmpleado { get; set; }
    public long Id { get; set; }
    public string Fecha { get; set; } = "";

    [JsonIgnore]
    public string? Uid { get; set; }
}

/// <summary>A fingerprint; one without <see cref="Huella"/> tells the stations to delete theirs.</summary>
public sealed class TemplateRow
{
    public bool EsEmpleado { get; set; }
    public long Id { get; set; }
    public int IdFamiliar { get; set; }
    public int Prioridad { get; set; } = 2;
    public int IdSucursal { get; set; }
    public string? Huella { get; set; }

    [JsonIgnore]
    public long Seq { get; set; }
}

public sealed class TwilioAccount
{
    public string AccountSid { get; set; } = "";
    public string AuthToken { get; set; } = "";
}

/// <summary>An enrolment request queued from the panel.</summary>
public sealed class EnrollRequest
{
    public long IdSolicitud { get; init; }
    public bool EsEmpleado { get; init; }
    public long Id { get; init; }
    public string Estado { get; set; } = "pendiente";
    public int Avance { get; set; }
    public string Mensaje { get; set; } = "";
    public bool Detenida { get; set; }
}

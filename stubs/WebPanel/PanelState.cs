// Stand-in for the gym's web panel: what it does for each action a station sends to
// /api/huella/agente, for the staff's panel endpoints, and what the mail web service and Twilio
// received. State lives in memory from panel.json on.

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaRia.WebPanel;

/// <summary>A refused call: its HTTP status and the error the station reads.</summary>
public sealed class PanelError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class PanelState
{
    public const int PageSize = 50;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly PanelData _data;
    private readonly List<EnrollRequest> _requests = [];
    private long _version = 1;
    private long _templateSeq;

    public PanelState(PanelData data)
    {
        _data = data;
        foreach (var member in data.Socios) member.Version = _version;
        foreach (var template in data.Huellas) template.Seq = ++_templateSeq;
    }

    public static PanelState Load(string path) =>
        new(JsonSerializer.Deserialize<PanelData>(File.ReadAllText(path), Json) ?? new PanelData());

    /// <summary>What the mail web service and Twilio received, oldest first.</summary>
    public List<string> Mails { get; } = [];
    public List<string> WhatsApps { get; } = [];

    public TwilioAccount Twilio => _data.Twilio;

    public byte[]? Photo(string path)
    {
        lock (_gate)
            return _data.Fotos.TryGetValue(path, out var encoded) ? Convert.FromBase64String(encoded) : null;
    }

    /// <summary>One call from a station: checks its serial and token, then runs the action.</summary>
    public JsonObject Handle(JsonObject body)
    {
        lock (_gate)
        {
            var station = _data.Lectores.FirstOrDefault(s => s.Sn == Text(body, "sn") && s.Token == Text(body, "token"))
                ?? throw new PanelError(401, "Lector o token no válidos");
            var answer = Text(body, "accion") switch
            {
                "padron" => Roster(body),
                "empleados" => new JsonObject { ["empleados"] = Node(_data.Empleados) },
                "huellas" => Templates(body),
                "historial" => History(body),
                "dias" => VisitDays(),
                "gimnasio" => Gym(station, body),
                "visitas" => ReceiveVisits(body),
                "registrar" => Register(body),
                "buscar" => Search(body),
                "solicitud" => HandOutRequest(),
                "avance" => Progress(body),
                var other => throw new PanelError(400, "Acción desconocida: " + other),
            };
            answer["ok"] = true;
            return answer;
        }
    }

    private JsonObject Roster(JsonObject body)
    {
        var cut = _version.ToString(CultureInfo.InvariantCulture);
        if (Text(body, "desde") is { } since)
        {
            var from = long.Parse(since, CultureInfo.InvariantCulture);
            return new JsonObject { ["socios"] = Node(_data.Socios.Where(m => m.Version > from)), ["corte"] = cut };
        }

        var after = Long(body, "despuesDe") ?? 0;
        var (page, last) = Page(_data.Socios.Where(m => m.Id > after).OrderBy(m => m.Id));
        return new JsonObject
        {
            ["socios"] = Node(page),
            ["corte"] = cut,
            ["siguiente"] = page.Count > 0 ? page[^1].Id : after,
            ["fin"] = last,
        };
    }

    private JsonObject Templates(JsonObject body)
    {
        var cursor = Text(body, "cursor") is { } text ? long.Parse(text, CultureInfo.InvariantCulture) : 0;
        var (page, last) = Page(_data.Huellas.Where(t => t.Seq > cursor).OrderBy(t => t.Seq));
        return new JsonObject
        {
            ["huellas"] = Node(page),
            ["cursor"] = (page.Count > 0 ? page[^1].Seq : cursor).ToString(CultureInfo.InvariantCulture),
            ["completo"] = last,
        };
    }

    private JsonObject History(JsonObject body)
    {
        var cursor = Long(body, "cursor") ?? 0;
        var (page, last) = Page(_data.Visitas.Where(v => v.IdVisita > cursor).OrderBy(v => v.IdVisita));
        return new JsonObject
        {
            ["visitas"] = Node(page),
            ["cursor"] = page.Count > 0 ? page[^1].IdVisita : cursor,
            ["fin"] = last,
        };
    }

    /// <summary>Each member's visit days before today: the older ones plus those in the history.</summary>
    private JsonObject VisitDays()
    {
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var days = new Dictionary<long, int>(_data.DiasAnteriores);
        foreach (var member in _data.Visitas.Where(v => !v.EsEmpleado && string.CompareOrdinal(v.Fecha, today) < 0).GroupBy(v => v.Id))
            days[member.Key] = days.GetValueOrDefault(member.Key) + member.Select(v => v.Fecha[..10]).Distinct().Count();
        return new JsonObject
        {
            ["dias"] = new JsonArray(days.Select(d => (JsonNode)new JsonObject { ["id"] = d.Key, ["dias"] = d.Value }).ToArray()),
        };
    }

    private JsonObject Gym(Station station, JsonObject body)
    {
        var answer = new JsonObject
        {
            ["gimnasio"] = _data.Gimnasio,
            ["sucursal"] = _data.Sucursal,
            ["enrolador"] = station.Enrolador,
            ["clienteLigero"] = station.ClienteLigero,
            ["logoVersion"] = _data.LogoVersion,
        };
        // The logo travels only to a station that does not have the current one.
        if (_data.LogoVersion is not null && Text(body, "logoVersion") != _data.LogoVersion)
            answer["logo"] = _data.Logo;
        return answer;
    }

    private JsonObject ReceiveVisits(JsonObject body)
    {
        var received = new JsonArray();
        foreach (var visit in body["visitas"]?.AsArray() ?? [])
        {
            var uid = Text(visit!.AsObject(), "uid") ?? throw new PanelError(400, "Visita sin uid");
            if (_data.Visitas.All(v => v.Uid != uid))
            {
                var row = new VisitRow
                {
                    IdVisita = _data.Visitas.Count == 0 ? 1 : _data.Visitas.Max(v => v.IdVisita) + 1,
                    EsEmpleado = visit["esEmpleado"]?.GetValue<bool>() ?? false,
                    Id = visit["id"]!.GetValue<long>(),
                    Fecha = Text(visit.AsObject(), "fecha") ?? "",
                    Uid = uid,
                };
                _data.Visitas.Add(row);
                if (visit["sesion"]?.GetValue<bool>() == true && !row.EsEmpleado
                    && _data.Socios.FirstOrDefault(m => m.Id == row.Id) is { Sesiones: > 0 } member)
                {
                    member.Sesiones--;
                    Changed(member);
                }
                Console.WriteLine($"Visita recibida: {(row.EsEmpleado ? "empleado" : "socio")} {row.Id} {row.Fecha}");
            }
            received.Add(uid);
        }
        return new JsonObject { ["recibidas"] = received };
    }

    private JsonObject Register(JsonObject body)
    {
        var id = Long(body, "id") ?? throw new PanelError(400, "Falta id");
        var isEmployee = body["esEmpleado"]?.GetValue<bool>() ?? false;
        var encoded = Text(body, "huella") ?? throw new PanelError(400, "Falta huella");
        var branch = isEmployee ? 0 : _data.Socios.FirstOrDefault(m => m.Id == id)?.IdSucursal
            ?? throw new PanelError(404, "Socio no encontrado: " + id);
        if (isEmployee && _data.Empleados.All(e => e.Id != id)) throw new PanelError(404, "Empleado no encontrado: " + id);

        var row = _data.Huellas.FirstOrDefault(t => t.EsEmpleado == isEmployee && t.Id == id && t.IdFamiliar == 0 && t.Prioridad == 2);
        if (row is null) _data.Huellas.Add(row = new TemplateRow { EsEmpleado = isEmployee, Id = id });
        row.IdSucursal = branch;
        row.Huella = encoded;
        row.Seq = ++_templateSeq;
        Console.WriteLine($"Huella registrada: {(isEmployee ? "empleado" : "socio")} {id}");
        return new JsonObject();
    }

    private JsonObject Search(JsonObject body)
    {
        var text = Text(body, "texto") ?? "";
        bool Matches(string value) => value.Contains(text, StringComparison.OrdinalIgnoreCase);
        var people = body["empleados"]?.GetValue<bool>() == true
            ? _data.Empleados.Where(e => e.Status != 2 && (Matches(e.Nombre) || Matches("USU" + e.Id))).Select(Person)
            : _data.Socios.Where(m => m.Status != 2 && (Matches(m.Nombre) || Matches(m.Codigo))).Select(Person);
        return new JsonObject { ["personas"] = new JsonArray(people.ToArray()) };
    }

    private JsonObject HandOutRequest()
    {
        var request = _requests.FirstOrDefault(r => r.Estado == "pendiente" && !r.Detenida);
        if (request is null) return new JsonObject { ["solicitud"] = null };
        request.Estado = "entregada";
        var person = request.EsEmpleado ? Person(_data.Empleados.First(e => e.Id == request.Id)) : Person(_data.Socios.First(m => m.Id == request.Id));
        person["idSolicitud"] = request.IdSolicitud;
        return new JsonObject { ["solicitud"] = person };
    }

    private JsonObject Progress(JsonObject body)
    {
        var id = Long(body, "idSolicitud");
        var request = _requests.FirstOrDefault(r => r.IdSolicitud == id) ?? throw new PanelError(404, "Solicitud no encontrada: " + id);
        request.Estado = Text(body, "estado") ?? request.Estado;
        request.Avance = (int)(Long(body, "avance") ?? request.Avance);
        request.Mensaje = Text(body, "mensaje") ?? "";
        Console.WriteLine($"Solicitud {id}: {request.Estado} ({request.Avance}) {request.Mensaje}");
        return new JsonObject { ["detener"] = request.Detenida };
    }

    // ----- the staff's panel

    public long QueueRequest(long id, bool isEmployee)
    {
        lock (_gate)
        {
            var known = isEmployee ? _data.Empleados.Any(e => e.Id == id) : _data.Socios.Any(m => m.Id == id);
            if (!known) throw new PanelError(404, "Persona no encontrada: " + id);
            var request = new EnrollRequest { IdSolicitud = _requests.Count + 1, Id = id, EsEmpleado = isEmployee };
            _requests.Add(request);
            return request.IdSolicitud;
        }
    }

    public void StopRequest(long requestId)
    {
        lock (_gate)
        {
            var request = _requests.FirstOrDefault(r => r.IdSolicitud == requestId) ?? throw new PanelError(404, "Solicitud no encontrada: " + requestId);
            request.Detenida = true;
        }
    }

    /// <summary>Changes the fields given of a member, so the next incremental roster hands it out.</summary>
    public void ChangeMember(long id, JsonObject fields)
    {
        lock (_gate)
        {
            var index = _data.Socios.FindIndex(m => m.Id == id);
            if (index < 0) throw new PanelError(404, "Socio no encontrado: " + id);
            var merged = JsonSerializer.SerializeToNode(_data.Socios[index], Json)!.AsObject();
            foreach (var (key, value) in fields) merged[key] = value?.DeepClone();
            merged["id"] = id;
            var member = merged.Deserialize<MemberRow>(Json)!;
            _data.Socios[index] = member;
            Changed(member);
        }
    }

    private void Changed(MemberRow member) => member.Version = ++_version;

    // ----- the mail web service and Twilio

    public void Received(List<string> inbox, string message)
    {
        // The message is only added to the given list and printed to the console, and nothing is
        // sent on, whereas Twilio's messages API delivers a message it accepts to its recipient.
        lock (_gate) inbox.Add(message);
        Console.WriteLine(message);
    }

    private static JsonObject Person(MemberRow m) => new()
    {
        ["id"] = m.Id, ["esEmpleado"] = false, ["nombre"] = m.Nombre, ["codigo"] = m.Codigo, ["vence"] = m.Vence,
    };

    private static JsonObject Person(EmployeeRow e) => new()
    {
        ["id"] = e.Id, ["esEmpleado"] = true, ["nombre"] = e.Nombre, ["codigo"] = "USU" + e.Id,
    };

    /// <summary>One page of rows in order, and whether it is the last one.</summary>
    private static (List<T> Page, bool Last) Page<T>(IEnumerable<T> ordered)
    {
        var rows = ordered.Take(PageSize + 1).ToList();
        return (rows.Take(PageSize).ToList(), rows.Count <= PageSize);
    }

    private static JsonNode Node<T>(IEnumerable<T> rows) => JsonSerializer.SerializeToNode(rows.ToList(), Json)!;

    private static string? Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static long? Long(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;
}

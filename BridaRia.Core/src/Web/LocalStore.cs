/*
 * Keeps a local SQLite copy of members, employees, fingerprint templates, visits, an upload queue,
 * rejections and key/value state, so access checks can run from local data. Each public method
 * opens its own connection through Connect and disposes it when it returns. Batch writes build
 * parameters once with Parameters, fill them per row with Set and run everything inside one
 * transaction. Open creates the directory and the schema; a store built with the constructor needs
 * EnsureSchema before the other calls find their tables. Dates are stored as ISO text, so the SQL
 * can compare, take MAX of, and cut them with substr as plain strings.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BridaRia.Core.Web;

/// <summary>Registro de acceso local: base SQLite en el equipo.
/// El control de asistencia sigue funcionando durante un corte de red: cada visita se anota localmente y se
/// sube en cola cuando vuelve la conexion.</summary>
public sealed class LocalStore
{
    public const string FileName = "bridaria.db";

    // Formatos ISO: en texto se ordenan y comparan bien.
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// The full timestamp is 19 characters and starts with the DateFormat text. substr(Fecha, 1,
    /// 10) therefore gives the day and substr(Fecha, 1, 16) gives the day plus hour and minute.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Built once in the constructor and reused by every Connect call.
    /// </summary>
    private readonly string _connectionString;

    public LocalStore(string path)
    {
        Path = path;
        // ReadWriteCreate creates the database file if it is absent, and DefaultTimeout is the
        // command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 10
        }.ToString();
    }

    /// <summary>
    /// Holds the file path exactly as passed in; Open passes the directory combined with FileName.
    /// </summary>
    public string Path { get; }

    /// <summary>Abre (o crea) el registro en <paramref name="directory"/> y garantiza el esquema.
    /// Varios procesos pueden abrir el archivo a la vez, por eso en la conexion queda <c>busy_timeout</c>.</summary>
    public static LocalStore Open(string directory)
    {
        // Succeeds when the directory already exists, so Open can be called on every start.
        Directory.CreateDirectory(directory);
        var store = new LocalStore(System.IO.Path.Combine(directory, FileName));
        store.EnsureSchema();
        return store;
    }

    private SqliteConnection Connect()
    {
        // The caller owns the returned open connection and disposes it, which every method here
        // does with using.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Makes SQLite wait up to 10000 ms for a lock held by another connection or process
        // instead of failing at once. The setting applies per connection, so it is repeated on
        // each Connect.
        cmd.CommandText = "PRAGMA busy_timeout = 10000;";
        cmd.ExecuteNonQuery();
        return connection;
    }

    public void EnsureSchema()
    {
        using var db = Connect();
        // Every statement uses IF NOT EXISTS, so running this again is harmless, but a table that
        // already exists is never altered by later edits to this script. WAL mode is stored in the
        // file and lets readers work while a writer holds the lock.
        Execute(db, @"PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS Socios (
    Id INTEGER PRIMARY KEY, IdSucursal INTEGER NOT NULL DEFAULT 0, Nombre TEXT NOT NULL DEFAULT '',
    Codigo TEXT NOT NULL DEFAULT '', Tarjeta TEXT NOT NULL DEFAULT '', Telefono TEXT NOT NULL DEFAULT '',
    Status INTEGER NOT NULL DEFAULT 0, Vence TEXT, HoraEntrada TEXT, HoraSalida TEXT, Sesiones INTEGER,
    Nacimiento TEXT, Responsiva INTEGER NOT NULL DEFAULT 0, Foto TEXT, FotoBajada INTEGER NOT NULL DEFAULT 0,
    DiasPrevios INTEGER NOT NULL DEFAULT 0, Generacion INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS IX_Socios_Codigo ON Socios (Codigo);
CREATE INDEX IF NOT EXISTS IX_Socios_Tarjeta ON Socios (Tarjeta);
CREATE TABLE IF NOT EXISTS Empleados (
    Id INTEGER PRIMARY KEY, Nombre TEXT NOT NULL DEFAULT '', Tarjeta TEXT NOT NULL DEFAULT '',
    Status INTEGER NOT NULL DEFAULT 0, Foto TEXT, FotoBajada INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Huellas (
    EsEmpleado INTEGER NOT NULL, Id INTEGER NOT NULL, IdFamiliar INTEGER NOT NULL DEFAULT 0,
    Prioridad INTEGER NOT NULL DEFAULT 2, IdSucursal INTEGER NOT NULL DEFAULT 0, Huella BLOB NOT NULL,
    PRIMARY KEY (EsEmpleado, Id, IdFamiliar, Prioridad));
CREATE TABLE IF NOT EXISTS Visitas (
    Clave TEXT PRIMARY KEY, EsEmpleado INTEGER NOT NULL, Id INTEGER NOT NULL, Fecha TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS IX_Visitas_Persona ON Visitas (EsEmpleado, Id, Fecha);
CREATE TABLE IF NOT EXISTS PorSubir (
    Uid TEXT PRIMARY KEY, EsEmpleado INTEGER NOT NULL, Id INTEGER NOT NULL, Fecha TEXT NOT NULL, Sesion INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Rechazos (
    IdRechazo INTEGER PRIMARY KEY AUTOINCREMENT, EsEmpleado INTEGER NOT NULL, Id INTEGER NOT NULL,
    Fecha TEXT NOT NULL, Motivo TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Estado (Clave TEXT PRIMARY KEY, Valor TEXT);");
    }

    public string? GetState(string key)
    {
        using var db = Connect();
        // A missing key and a NULL Valor both come back as null, because Scalar maps DBNull to
        // null.
        return Scalar(db, "SELECT Valor FROM Estado WHERE Clave = $k", ("$k", key)) as string;
    }

    public void SetState(string key, string value)
    {
        using var db = Connect();
        // Saving an existing key overwrites its value in place rather than adding a second row.
        Execute(db, "INSERT INTO Estado (Clave, Valor) VALUES ($k, $v) ON CONFLICT(Clave) DO UPDATE SET Valor = excluded.Valor",
            ("$k", key), ("$v", value));
    }

    /// <summary>Inserta/actualiza socios por Id. <paramref name="generation"/>&gt;0 marca con que bajada
    /// vienen; 0 deja el valor que ya habia.
    /// <c>Foto</c> es la ruta del servidor y <c>FotoBajada</c> si ya esta en disco: con la misma ruta y el mismo
    /// codigo se conserva; si cambia, se vuelve a bajar.</summary>
    public void UpsertMembers(IEnumerable<LocalMember> members, long generation = 0)
    {
        // If any row throws, the transaction is disposed without Commit and none of the batch is
        // kept.
        using var db = Connect();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // For an existing Id, FotoBajada survives only when Foto matches (IS treats two NULLs as
        // equal) and Codigo matches; otherwise it drops to 0 so PhotosToDownload lists the person
        // again. A new row always starts with FotoBajada 0 and with Generacion equal to the passed
        // generation, which is 0 for the default.
        cmd.CommandText = @"INSERT INTO Socios (Id, IdSucursal, Nombre, Codigo, Tarjeta, Telefono, Status, Vence, HoraEntrada, HoraSalida,
                    Sesiones, Nacimiento, Responsiva, Foto, FotoBajada, Generacion)
VALUES ($id, $suc, $nombre, $codigo, $tarjeta, $tel, $status, $vence, $he, $hs, $ses, $nac, $resp, $foto, 0, $gen)
ON CONFLICT(Id) DO UPDATE SET IdSucursal = excluded.IdSucursal, Nombre = excluded.Nombre, Codigo = excluded.Codigo,
    Tarjeta = excluded.Tarjeta, Telefono = excluded.Telefono, Status = excluded.Status, Vence = excluded.Vence,
    HoraEntrada = excluded.HoraEntrada, HoraSalida = excluded.HoraSalida, Sesiones = excluded.Sesiones,
    Nacimiento = excluded.Nacimiento, Responsiva = excluded.Responsiva,
    FotoBajada = CASE WHEN Socios.Foto IS excluded.Foto AND Socios.Codigo = excluded.Codigo THEN Socios.FotoBajada ELSE 0 END,
    Foto = excluded.Foto,
    Generacion = CASE WHEN excluded.Generacion > 0 THEN excluded.Generacion ELSE Socios.Generacion END";
        // The names must be listed in the same order as the values passed to Set, since Set pairs
        // them by position.
        var p = Parameters(cmd, "$id", "$suc", "$nombre", "$codigo", "$tarjeta", "$tel", "$status", "$vence",
            "$he", "$hs", "$ses", "$nac", "$resp", "$foto", "$gen");
        foreach (var m in members)
        {
            // Null dates become null and then DBNull in Set; SignedWaiver is stored as 1 or 0.
            Set(p, m.Id, m.IdSucursal, m.Name, m.Code, m.Card, m.Phone, m.Status, FormatDate(m.Expires),
                m.EntryTime, m.ExitTime, m.Sessions, FormatDate(m.BirthDate), m.SignedWaiver ? 1 : 0, m.PhotoPath, generation);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>Borra los socios cuya generacion es menor que <paramref name="generation"/>: lo que desaparecio
    /// del servidor.</summary>
    public int RemoveMembersBefore(long generation)
    {
        using var db = Connect();
        // Returns the number of deleted rows. After UpsertMembers(list, 5), this call with 5
        // removes rows still at 4 or lower, including rows last written with generation 0.
        return Execute(db, "DELETE FROM Socios WHERE Generacion < $g", ("$g", generation));
    }

    /// <summary>
    /// Upserts every employee and then deletes those whose Id is not in the list, all in one
    /// transaction. If the list is empty, no delete runs and the existing rows stay.
    /// </summary>
    public void ReplaceEmployees(IReadOnlyList<LocalEmployee> employees)
    {
        using var db = Connect();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO Empleados (Id, Nombre, Tarjeta, Status, Foto, FotoBajada) VALUES ($id, $nombre, $tarjeta, $status, $foto, 0)
ON CONFLICT(Id) DO UPDATE SET Nombre = excluded.Nombre, Tarjeta = excluded.Tarjeta, Status = excluded.Status,
    FotoBajada = CASE WHEN Empleados.Foto IS excluded.Foto THEN Empleados.FotoBajada ELSE 0 END, Foto = excluded.Foto";
        var p = Parameters(cmd, "$id", "$nombre", "$tarjeta", "$status", "$foto");
        foreach (var e in employees)
        {
            Set(p, e.Id, e.Name, e.Card, e.Status, e.PhotoPath);
            cmd.ExecuteNonQuery();
        }

        // Ids are formatted as invariant integers, so splicing them into the SQL gives a plain
        // list; ids 3 and 7 produce NOT IN (3,7).
        var ids = employees.Select(e => e.Id.ToString(CultureInfo.InvariantCulture)).ToList();
        if (ids.Count > 0)
        {
            Execute(db, tx, $"DELETE FROM Empleados WHERE Id NOT IN ({string.Join(",", ids)})");
        }

        tx.Commit();
    }

    /// <summary>
    /// An Id with no row in Socios updates nothing and raises no error.
    /// </summary>
    public void SetPreviousVisitDays(IReadOnlyDictionary<long, int> daysBySocio)
    {
        using var db = Connect();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE Socios SET DiasPrevios = $d WHERE Id = $id";
        var p = Parameters(cmd, "$d", "$id");
        foreach (var (id, days) in daysBySocio)
        {
            Set(p, days, id);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Equals the number of names in MemberColumns. In LoadTemplates the member fields therefore
    /// fill columns 6 to 19, and the employee fields start at 20.
    /// </summary>
    private const int MemberColumnCount = 14;

    /// <summary>
    /// Unlike the other lookups, this one does not exclude Status 2, so any stored member is
    /// returned by Id.
    /// </summary>
    public LocalMember? FindMember(long id) => QueryMembers("WHERE Id = $v", id).FirstOrDefault();

    /// <summary>
    /// The code comparison ignores case. When several rows share a code, the highest Id wins.
    /// </summary>
    public LocalMember? FindMemberByCode(string code) =>
        QueryMembers("WHERE Codigo = $v COLLATE NOCASE AND Status <> 2 ORDER BY Id DESC LIMIT 1", code).FirstOrDefault();

    /// <summary>
    /// The Tarjeta &lt;&gt; '' condition keeps an empty card from matching members who have no
    /// card.
    /// </summary>
    public LocalMember? FindMemberByCard(string card) =>
        QueryMembers("WHERE Tarjeta = $v AND Tarjeta <> '' AND Status <> 2 ORDER BY Id DESC LIMIT 1", card).FirstOrDefault();

    /// <summary>
    /// The pattern is "%" plus the escaped suffix, so only cards ending with it match, and % or _
    /// in the input count as literal characters. For example, 12_3 becomes %12\_3. An empty suffix
    /// matches every non-empty card and returns the highest Id.
    /// </summary>
    public LocalMember? FindMemberByCardSuffix(string suffix) =>
        QueryMembers(@"WHERE Tarjeta LIKE $v ESCAPE '\' AND Tarjeta <> '' AND Status <> 2 ORDER BY Id DESC LIMIT 1", "%" + EscapeLike(suffix)).FirstOrDefault();

    /// <summary>
    /// The trimmed text may appear anywhere in Nombre or Codigo. The limit integer is written into
    /// the SQL text, while the search text goes in as the $v parameter.
    /// </summary>
    public IReadOnlyList<LocalMember> SearchMembers(string text, int limit) =>
        QueryMembers($@"WHERE Status <> 2 AND (Nombre LIKE $v ESCAPE '\' OR Codigo LIKE $v ESCAPE '\') ORDER BY Id DESC LIMIT {limit}", "%" + EscapeLike(text.Trim()) + "%");

    public int PreviousVisitDays(long id)
    {
        using var db = Connect();
        // A member that does not exist yields null from Scalar, and the ?? turns it into 0.
        return Convert.ToInt32(Scalar(db, "SELECT DiasPrevios FROM Socios WHERE Id = $id", ("$id", id)) ?? 0, CultureInfo.InvariantCulture);
    }

    public LocalEmployee? FindEmployee(long id) => QueryEmployees("WHERE Id = $v", id).FirstOrDefault();

    /// <summary>
    /// Employees with Status 2 and empty search cards are excluded here, just as in the member
    /// lookups.
    /// </summary>
    public LocalEmployee? FindEmployeeByCard(string card) =>
        QueryEmployees("WHERE Tarjeta = $v AND Tarjeta <> '' AND Status <> 2 LIMIT 1", card).FirstOrDefault();

    /// <summary>
    /// Results are sorted by name and have no row limit.
    /// </summary>
    public IReadOnlyList<LocalEmployee> SearchEmployees(string text) =>
        QueryEmployees(@"WHERE Status <> 2 AND Nombre LIKE $v ESCAPE '\' ORDER BY Nombre", "%" + EscapeLike(text.Trim()) + "%");

    /// <summary>Quita una sesion (paquetes por visitas) y devuelve las que quedan; null si no habia sesiones
    /// que descontar.</summary>
    public int? TakeSession(long id)
    {
        using var db = Connect();
        // RETURNING gives the count after the decrement: 3 becomes 2 and 1 becomes 0. A count of
        // 0, or a NULL Sesiones (NULL > 0 is not true), matches no row, so Scalar returns null and
        // nothing changes.
        var value = Scalar(db, "UPDATE Socios SET Sesiones = Sesiones - 1 WHERE Id = $id AND Sesiones > 0 RETURNING Sesiones", ("$id", id));
        return value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Personas cuya foto aun no se ha bajado, hasta <paramref name="limit"/> por llamada.</summary>
    public IReadOnlyList<(bool IsEmployee, long Id, string Code, string Url)> PhotosToDownload(int limit)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // LIMIT applies to the combined member and employee rows. Members need a non-empty Codigo,
        // while employees get a code built from "USU" followed by their Id. A row keeps appearing
        // on every call until MarkPhotoDownloaded sets its FotoBajada to 1.
        cmd.CommandText = $@"SELECT 0, Id, Codigo, Foto FROM Socios WHERE Foto IS NOT NULL AND FotoBajada = 0 AND Codigo <> '' AND Status <> 2
UNION ALL SELECT 1, Id, 'USU' || Id, Foto FROM Empleados WHERE Foto IS NOT NULL AND FotoBajada = 0 AND Status <> 2
LIMIT {limit}";
        var list = new List<(bool, long, string, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Column 0 is the literal 0 or 1 selected for each branch of the UNION.
            list.Add((r.GetInt32(0) == 1, r.GetInt64(1), r.GetString(2), r.GetString(3)));
        }

        return list;
    }

    public void MarkPhotoDownloaded(bool isEmployee, long id)
    {
        using var db = Connect();
        // The table name comes from the bool, so only the two fixed names can appear; the Id is
        // passed as a parameter.
        Execute(db, "UPDATE " + (isEmployee ? "Empleados" : "Socios") + " SET FotoBajada = 1 WHERE Id = $id", ("$id", id));
    }

    /// <summary>Inserta/actualiza un lote de huellas por persona, familiar y prioridad.</summary>
    public void UpsertTemplates(IEnumerable<LocalTemplate> templates)
    {
        using var db = Connect();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // A template with the same four key columns replaces the stored blob and branch instead of
        // adding a row.
        cmd.CommandText = @"INSERT INTO Huellas (EsEmpleado, Id, IdFamiliar, Prioridad, IdSucursal, Huella) VALUES ($e, $id, $f, $p, $s, $h)
ON CONFLICT(EsEmpleado, Id, IdFamiliar, Prioridad) DO UPDATE SET IdSucursal = excluded.IdSucursal, Huella = excluded.Huella";
        var p = Parameters(cmd, "$e", "$id", "$f", "$p", "$s", "$h");
        foreach (var t in templates)
        {
            Set(p, t.IsEmployee ? 1 : 0, t.Id, t.IdFamiliar, t.Priority, t.IdSucursal, t.Data);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>Borra una huella de una persona.</summary>
    public void RemoveTemplate(bool isEmployee, long id, int idFamiliar, int priority)
    {
        using var db = Connect();
        // Deleting a template that is not stored affects no rows and raises no error.
        Execute(db, "DELETE FROM Huellas WHERE EsEmpleado = $e AND Id = $id AND IdFamiliar = $f AND Prioridad = $p",
            ("$e", isEmployee ? 1 : 0), ("$id", id), ("$f", idFamiliar), ("$p", priority));
    }

    public IReadOnlyList<(LocalTemplate Template, LocalMember? Member, LocalEmployee? Employee)> LoadTemplates(int days, DateTime today)
    {
        // A negative days value is clamped to 0. With days 30, members whose Vence is on or after
        // the day 30 days before today are kept, and so are members with NULL Vence. The text
        // comparison works because both sides use DateFormat.
        var since = FormatDate(today.AddDays(-Math.Max(0, days)));
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // Column layout is 0 to 5 for the template, 6 to 19 for the member fields from
        // MemberColumns("S."), and 20 to 23 for the employee name, card, status and photo.
        cmd.CommandText = $@"SELECT H.EsEmpleado, H.Id, H.IdSucursal, H.IdFamiliar, H.Prioridad, H.Huella, {MemberColumns("S.")}, E.Nombre, E.Tarjeta, E.Status, E.Foto
FROM Huellas H
LEFT JOIN Socios S ON H.EsEmpleado = 0 AND S.Id = H.Id
LEFT JOIN Empleados E ON H.EsEmpleado = 1 AND E.Id = H.Id
WHERE (H.EsEmpleado = 0 AND S.Id IS NOT NULL AND S.Status <> 2 AND (S.Vence IS NULL OR S.Vence >= $since))
   OR (H.EsEmpleado = 1 AND E.Id IS NOT NULL AND E.Status <> 2)";
        cmd.Parameters.AddWithValue("$since", since);

        var list = new List<(LocalTemplate, LocalMember?, LocalEmployee?)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var isEmployee = r.GetInt32(0) == 1;
            // Column 2 (IdSucursal) comes before columns 3 and 4 (IdFamiliar, Prioridad), in the
            // order they are selected.
            var template = new LocalTemplate(isEmployee, r.GetInt64(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), (byte[])r[5]);
            if (isEmployee)
            {
                // The employee columns are non-null here because the WHERE clause keeps employee
                // rows only when the LEFT JOIN found E.Id.
                list.Add((template, null, new LocalEmployee(template.Id, r.GetString(20), r.GetString(21), r.GetInt32(22), r.IsDBNull(23) ? null : r.GetString(23))));
            }
            else
            {
                // The WHERE clause likewise keeps member rows only when S.Id matched, so
                // ReadMember does not see a null Id.
                list.Add((template, ReadMember(r, 6), null));
            }
        }

        return list;
    }

    public (int Members, int Employees, int Templates, int Pending) Counts()
    {
        using var db = Connect();
        // One connection serves all four counts; an empty table gives 0.
        int Count(string sql) => Convert.ToInt32(Scalar(db, sql) ?? 0, CultureInfo.InvariantCulture);
        return (Count("SELECT COUNT(*) FROM Socios"), Count("SELECT COUNT(*) FROM Empleados"),
            Count("SELECT COUNT(*) FROM Huellas"), Count("SELECT COUNT(*) FROM PorSubir"));
    }

    /// <summary>Anota una visita tomada en este equipo (clave con prefijo "L:") y la deja en la cola para subir.
    /// Cuenta para "ultimo acceso" y para las visitas del dia, igual que una del servidor.</summary>
    public void AddLocalVisit(PendingVisit visit)
    {
        // The visit and its queue entry are committed together, so one is never stored without the
        // other.
        using var db = Connect();
        using var tx = db.BeginTransaction();
        // INSERT OR IGNORE makes a repeated Uid a no-op in both tables. The "L:" prefix keeps
        // local keys apart from the "S:" keys of server visits.
        Execute(db, tx, "INSERT OR IGNORE INTO Visitas (Clave, EsEmpleado, Id, Fecha) VALUES ($k, $e, $id, $f)",
            ("$k", "L:" + visit.Uid), ("$e", visit.IsEmployee ? 1 : 0), ("$id", visit.Id), ("$f", visit.At.ToString(DateTimeFormat, CultureInfo.InvariantCulture)));
        Execute(db, tx, "INSERT OR IGNORE INTO PorSubir (Uid, EsEmpleado, Id, Fecha, Sesion) VALUES ($u, $e, $id, $f, $s)",
            ("$u", visit.Uid), ("$e", visit.IsEmployee ? 1 : 0), ("$id", visit.Id), ("$f", visit.At.ToString(DateTimeFormat, CultureInfo.InvariantCulture)), ("$s", visit.TookSession ? 1 : 0));
        tx.Commit();
    }

    public void AddServerVisits(IEnumerable<(long VisitId, bool IsEmployee, long Id, DateTime At)> visits)
    {
        using var db = Connect();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The NOT EXISTS check compares only the first 16 characters, and only against local "L:"
        // rows for the same person. A local visit at 10:15:07 suppresses a server visit at
        // 10:15:50, but not one at 10:16:02.
        cmd.CommandText = @"INSERT OR IGNORE INTO Visitas (Clave, EsEmpleado, Id, Fecha)
SELECT $k, $e, $id, $f WHERE NOT EXISTS (
    SELECT 1 FROM Visitas WHERE EsEmpleado = $e AND Id = $id AND substr(Fecha, 1, 16) = substr($f, 1, 16) AND Clave LIKE 'L:%')";
        var p = Parameters(cmd, "$k", "$e", "$id", "$f");
        // Si el renglon ya lo anoto este equipo (Clave 'L:...') en el mismo minuto, el que devuelve el servidor es
        // el mismo acceso y no se cuenta dos veces.
        foreach (var visit in visits)
        {
            // Keying by "S:" plus the server visit id makes re-sending the same server visit a
            // no-op through the primary key.
            Set(p, "S:" + visit.VisitId.ToString(CultureInfo.InvariantCulture), visit.IsEmployee ? 1 : 0, visit.Id,
                visit.At.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public IReadOnlyList<PendingVisit> PendingVisits(int limit)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // Oldest entries come first because Fecha is ISO text; rows stay queued until
        // RemovePending deletes them.
        cmd.CommandText = $"SELECT Uid, EsEmpleado, Id, Fecha, Sesion FROM PorSubir ORDER BY Fecha LIMIT {limit}";
        var list = new List<PendingVisit>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // ParseDateTime never throws and falls back to the day, or to DateTime.MinValue, for
            // malformed text.
            list.Add(new PendingVisit(r.GetString(0), r.GetInt32(1) == 1, r.GetInt64(2), ParseDateTime(r.GetString(3)), r.GetInt32(4) == 1));
        }

        return list;
    }

    public void RemovePending(IEnumerable<string> uids)
    {
        using var db = Connect();
        using var tx = db.BeginTransaction();
        foreach (var uid in uids)
        {
            // An uid that is not queued deletes nothing; all deletes commit together.
            Execute(db, tx, "DELETE FROM PorSubir WHERE Uid = $u", ("$u", uid));
        }

        tx.Commit();
    }

    public DateTime? LastVisit(bool isEmployee, long id)
    {
        using var db = Connect();
        // MAX over ISO text picks the latest timestamp. When the person has no visits, MAX yields
        // NULL, which maps to null here.
        return Scalar(db, "SELECT MAX(Fecha) FROM Visitas WHERE EsEmpleado = $e AND Id = $id", ("$e", isEmployee ? 1 : 0), ("$id", id)) is string f ? ParseDateTime(f) : null;
    }

    public int VisitsOn(bool isEmployee, long id, DateTime day)
    {
        using var db = Connect();
        // Local and server visits are both counted, since they share the Visitas table.
        return Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM Visitas WHERE EsEmpleado = $e AND Id = $id AND substr(Fecha, 1, 10) = $d",
            ("$e", isEmployee ? 1 : 0), ("$id", id), ("$d", FormatDate(day))) ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>Los dias distintos en que se ha registrado a alguien.</summary>
    public IReadOnlyList<DateTime> VisitDays(bool isEmployee, long id)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT substr(Fecha, 1, 10) FROM Visitas WHERE EsEmpleado = $e AND Id = $id";
        cmd.Parameters.AddWithValue("$e", isEmployee ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        var days = new List<DateTime>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Values that do not parse as a day are skipped. The query has no ORDER BY, so the
            // list order is not defined.
            if (DateTime.TryParseExact(r.GetString(0), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                days.Add(day);
            }
        }

        return days;
    }

    /// <summary>Dias en los que cada socio tenia visitas antes de <paramref name="before"/>, en una sola
    /// consulta agrupada.</summary>
    public Dictionary<long, int> LocalVisitDaysBefore(DateTime before)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        // The bound value is day-only text, and a stored timestamp on that same day sorts after it
        // because it is longer and shares the prefix. Only earlier days are counted, and only
        // member rows (EsEmpleado 0).
        cmd.CommandText = "SELECT Id, COUNT(DISTINCT substr(Fecha, 1, 10)) FROM Visitas WHERE EsEmpleado = 0 AND Fecha < $d GROUP BY Id";
        cmd.Parameters.AddWithValue("$d", FormatDate(before));
        var map = new Dictionary<long, int>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Members with no visits before the date do not appear in the map at all.
            map[r.GetInt64(0)] = r.GetInt32(1);
        }

        return map;
    }

    public void AddRejection(bool isEmployee, long id, DateTime at, string reason)
    {
        using var db = Connect();
        // A rejection is written only to Rechazos and adds nothing to the PorSubir upload queue.
        Execute(db, "INSERT INTO Rechazos (EsEmpleado, Id, Fecha, Motivo) VALUES ($e, $id, $f, $m)",
            ("$e", isEmployee ? 1 : 0), ("$id", id), ("$f", at.ToString(DateTimeFormat, CultureInfo.InvariantCulture)), ("$m", reason));
    }

    /// <summary>
    /// The column order must match the offsets that ReadMember reads.
    /// </summary>
    private static string MemberColumns(string prefix) =>
        string.Join(", ", new[] { "Id", "IdSucursal", "Nombre", "Codigo", "Tarjeta", "Telefono", "Status", "Vence",
            "HoraEntrada", "HoraSalida", "Sesiones", "Nacimiento", "Responsiva", "Foto" }.Select(c => prefix + c));

    private static LocalMember ReadMember(SqliteDataReader r, int at)
    {
        // Reads a nullable text column relative to the starting offset.
        string? S(int i) => r.IsDBNull(at + i) ? null : r.GetString(at + i);

        // Offsets 7 and 11 are parsed as dates, 10 is a nullable session count, and 12 maps 1 to
        // true.
        return new(
            r.GetInt64(at), r.GetInt32(at + 1), r.GetString(at + 2), r.GetString(at + 3), r.GetString(at + 4),
            r.GetString(at + 5), r.GetInt32(at + 6), ParseDate(S(7)), S(8), S(9),
            r.IsDBNull(at + 10) ? null : r.GetInt32(at + 10), ParseDate(S(11)), r.GetInt32(at + 12) == 1, S(13));
    }

    /// <summary>
    /// The where text is appended verbatim and must use $v as its only parameter.
    /// </summary>
    private IReadOnlyList<LocalMember> QueryMembers(string where, object value)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT " + MemberColumns("") + " FROM Socios " + where;
        cmd.Parameters.AddWithValue("$v", value);
        var list = new List<LocalMember>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(ReadMember(r, 0));
        }

        return list;
    }

    private IReadOnlyList<LocalEmployee> QueryEmployees(string where, object value)
    {
        using var db = Connect();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT Id, Nombre, Tarjeta, Status, Foto FROM Empleados " + where;
        cmd.Parameters.AddWithValue("$v", value);
        var list = new List<LocalEmployee>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new LocalEmployee(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.IsDBNull(4) ? null : r.GetString(4)));
        }

        return list;
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for % and _ are not doubled again;
    /// a%b becomes a\%b.
    /// </summary>
    private static string EscapeLike(string text) =>
        text.Replace("\\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    public static string? FormatDate(DateTime? value) => value?.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first 10 characters are used, so a full timestamp also parses to its day. Null or
    /// unparsable text gives null.
    /// </summary>
    public static DateTime? ParseDate(string? value) =>
        value != null && DateTime.TryParseExact(value.Length > 10 ? value[..10] : value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Tries the full timestamp format first, then the day-only format, and finally returns
    /// DateTime.MinValue.
    /// </summary>
    public static DateTime ParseDateTime(string value) =>
        DateTime.TryParseExact(value, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : ParseDate(value) ?? DateTime.MinValue;

    /// <summary>Crea los parametros una sola vez para reusarlos en cada renglon; <see cref="Set"/> fija el tipo
    /// y el valor antes de cada ejecucion.</summary>
    private static SqliteParameter[] Parameters(SqliteCommand cmd, params string[] names) =>
        names.Select(n => cmd.Parameters.Add(n, SqliteType.Text)).ToArray();

    /// <summary>
    /// Values are matched to parameters by index, so at least as many values as parameters must be
    /// passed. A byte[] is sent as Blob, an int or long as Integer, and anything else, including
    /// null sent as DBNull, as Text.
    /// </summary>
    private static void Set(SqliteParameter[] parameters, params object?[] values)
    {
        for (var i = 0; i < parameters.Length; i++)
        {
            var value = values[i];
            parameters[i].SqliteType = value is byte[] ? SqliteType.Blob : (value is int or long ? SqliteType.Integer : SqliteType.Text);
            parameters[i].Value = value ?? DBNull.Value;
        }
    }

    private static int Execute(SqliteConnection db, string sql, params (string Name, object? Value)[] parameters) =>
        Execute(db, null, sql, parameters);

    /// <summary>
    /// Returns the affected row count; a null transaction runs the command outside any transaction.
    /// </summary>
    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] parameters)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, string sql, params (string Name, object? Value)[] parameters)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        var result = cmd.ExecuteScalar();
        // Mapping DBNull to null lets callers use ?? and "is string" to handle a missing row and a
        // NULL value alike.
        return result is DBNull ? null : result;
    }
}

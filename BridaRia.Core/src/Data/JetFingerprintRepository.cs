/*
 * Stores and loads member fingerprint templates across two database sessions: _db receives schema
 * changes, synchronization, saved templates and searches, while _fingerprintDb serves the template
 * list and last-use stamps and may be SQL Server or Jet. SyncFromMembers copies names, codes,
 * expiry and status from tblSocios, tblFamiliares and tblUsuarios into tblSociosHuellas and
 * tblInterfaceZK, so LoadTemplates, which keeps only named rows with Status = 0, sees current
 * data. SaveTemplate writes a .fpt file, replaces the tblSociosHuellas row, copies the template to
 * the owner's source table and flags the tblInterfaceZK row as modified. EnsureSchema adds the
 * FechaAct and Status columns these queries read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BridaRia.Core.Domain;
using BridaRia.Core.Logging;

namespace BridaRia.Core.Data;

public sealed class JetFingerprintRepository : IFingerprintRepository
{
    /// <summary>
    /// Session used for schema changes, synchronization, template saves and member search.
    /// </summary>
    private readonly DbSession _db;
    /// <summary>
    /// Session read by LoadTemplates and written by TouchTemplate; its Kind picks the SQL dialect.
    /// </summary>
    private readonly DbSession _fingerprintDb;
    /// <summary>
    /// Root folder under which SaveTemplateFile creates the Huellas subfolder.
    /// </summary>
    private readonly string _serverPath;
    private readonly ILog _log;

    public JetFingerprintRepository(DbSession db, DbSession fingerprintDb, string serverPath, ILog log)
    {
        _db = db;
        _fingerprintDb = fingerprintDb;
        _serverPath = serverPath;
        _log = log;
    }

    /// <summary>Agrega a tblSociosHuellas las columnas FechaAct y Status si aún no existen.</summary>
    public void EnsureSchema()
    {
        // Each column is added only when missing, so calling this on every start leaves an already
        // updated database unchanged.
        if (!_db.ColumnExists("tblSociosHuellas", "FechaAct"))
        {
            _db.Execute("ALTER TABLE tblSociosHuellas ADD COLUMN FechaAct DATETIME");
            _log.Info("Se agregó la columna FechaAct a tblSociosHuellas");
        }

        if (!_db.ColumnExists("tblSociosHuellas", "Status"))
        {
            // DEFAULT 0 applies to rows inserted without a Status; defaultsHuellas in
            // SyncFromMembers sets any remaining NULL Status to 0.
            _db.Execute("ALTER TABLE tblSociosHuellas ADD COLUMN Status INT DEFAULT 0");
            _log.Info("Se agregó la columna Status a tblSociosHuellas");
        }
    }

    /// <summary>
    /// Alinea las copias que tblInterfaceZK y tblSociosHuellas guardan de cada socio
    /// con la tabla maestra.
    /// </summary>
    public void SyncFromMembers()
    {
        // Members only (EsEmpleado = 0), matched on IdSocio plus branch; syncInterfaceZk repeats
        // this status copy and adds expiry.
        const string sync =
            "UPDATE tblInterfaceZK AS A INNER JOIN tblSocios AS B " +
            "ON A.IdSocio = B.IdSocio AND A.IdSucursalSocio = B.IdSucursal " +
            "SET A.Status = B.Status WHERE A.EsEmpleado = 0";

        // The join ignores IdFamiliar, so family rows of a member also receive the member's name,
        // code, expiry and status here, before syncFamiliares overwrites their name and code.
        const string syncHuellas =
            "UPDATE tblSociosHuellas AS A INNER JOIN tblSocios AS B " +
            "ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal " +
            "SET A.Socio = B.Nombres, A.CodigoSocio = B.CodigoBarras, " +
            "A.FechaVencimiento = B.FechaVencimiento, A.Status = B.Status WHERE A.EsEmpleado = 0";

        const string syncFamiliares =
            "UPDATE tblSociosHuellas AS A INNER JOIN tblFamiliares AS B " +
            "ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal AND A.IdFamiliar = B.IdFamiliar " +
            "SET A.Socio = B.Familiar, A.CodigoSocio = B.CodigoFamiliar WHERE A.EsEmpleado = 0";

        // Employees join on IdUsuario alone and get a code of 'USU' followed by the trimmed id,
        // e.g. IdUsuario 7 gives USU7.
        const string syncEmpleados =
            "UPDATE tblSociosHuellas AS A INNER JOIN tblUsuarios AS B ON A.IdSocio = B.IdUsuario " +
            "SET A.Socio = B.Usuario, A.CodigoSocio = 'USU' + RTRIM(B.IdUsuario), A.FechaVencimiento = '01/01/2100', A.Status = B.Status " +
            "WHERE A.EsEmpleado = 1";

        const string syncInterfaceZk =
            "UPDATE tblInterfaceZK AS A INNER JOIN tblSocios AS B " +
            "ON A.IdSocio = B.IdSocio AND A.IdSucursalSocio = B.IdSucursal " +
            "SET A.Status = B.Status, A.FechaVencimiento = B.FechaVencimiento WHERE A.EsEmpleado = 0";

        const string syncInterfaceZkEmpleados =
            "UPDATE tblInterfaceZK AS A INNER JOIN tblUsuarios AS B ON A.IdSocio = B.IdUsuario " +
            "SET A.Socio = B.Usuario, A.CodigoSocio = 'USU' + RTRIM(B.IdUsuario), A.FechaVencimiento = '01/01/2100', A.Status = B.Status " +
            "WHERE A.EsEmpleado = 1";

        // Runs last so rows that no join touched, or that received a NULL status, end with Status
        // 0 and pass the LoadTemplates filter.
        const string defaultsHuellas =
            "UPDATE tblSociosHuellas SET Status = 0 WHERE Status Is NULL";

        // Each statement runs in its own try, so a failure is logged with its SQL and the
        // remaining statements still run; nothing is thrown to the caller.
        foreach (string sql in new[] { sync, syncHuellas, syncFamiliares, syncEmpleados, syncInterfaceZk, syncInterfaceZkEmpleados, defaultsHuellas })
        {
            try
            {
                _db.Execute(sql);
            }
            catch (Exception ex)
            {
                _log.Error("Sincronización de huellas: " + sql, ex);
            }
        }
    }

    /// <summary>
    /// days sets the expiry window: with days = 7, a member row is kept while FechaVencimiento is
    /// later than seven days ago, so a membership expired three days ago still loads; employee rows
    /// compare the current time instead and pass whenever days is positive. orderByHour only
    /// affects the Jet query.
    /// </summary>
    public IReadOnlyList<FingerprintTemplateRecord> LoadTemplates(int days, bool orderByHour)
    {
        string sql;
        if (_fingerprintDb.Kind == DbProviderKind.SqlServer)
        {
            sql = "SELECT IdSocio, IdSucursal, IdFamiliar, EsEmpleado, Huella, Socio, CodigoSocio, FechaVencimiento, FechaAct " +
                  "FROM tblSociosHuellas WHERE Socio <> '' AND CASE WHEN EsEmpleado=0 THEN FechaVencimiento " +
                  "ELSE GETDATE() END > DATEADD(day, -{0}, GETDATE()) AND Status = 0 ORDER BY FechaAct DESC";
        }
        else
        {
            // Sorts by the hour gap between now and FechaAct, turning a gap of -1 into 1: at 10:00
            // a row stamped at 11:xx and one at 09:xx both get 1, while one at 12:xx gets -2 and
            // sorts first. Only the hour field is compared, not the date.
            string orden = orderByHour
                ? "ORDER BY iif(HOUR(Now())-HOUR(FechaAct)=-1,(HOUR(Now())-HOUR(FechaAct))*-1,HOUR(Now())-HOUR(FechaAct))"
                : "ORDER BY FechaAct DESC";
            sql = "SELECT IdSocio, IdSucursal, IdFamiliar, EsEmpleado, Huella, Socio, CodigoSocio, FechaVencimiento, FechaAct " +
                  "FROM tblSociosHuellas WHERE Socio <> '' AND iif(EsEmpleado=0,FechaVencimiento,Now()) > Now()-{0} " +
                  "AND Status = 0 " + orden;
        }

        // days fills the {0} placeholder; rows whose Huella is null map to null and are dropped,
        // so every returned record carries template bytes.
        return _fingerprintDb.Query(sql, r =>
        {
            byte[] template = r.GetBytes("Huella");
            return template == null
                ? null
                : new FingerprintTemplateRecord(
                    MemberMapper.FromRecord(r, "IdSucursal"),
                    template);
        }, days).Where(r => r != null).Select(r => r!).ToList();
    }

    public void TouchTemplate(Member m)
    {
        // The current-time expression comes from JetAccessRepository.SqlNow for this session,
        // since _fingerprintDb may be SQL Server or Jet; the refreshed FechaAct is what
        // LoadTemplates sorts on.
        _fingerprintDb.Execute(
            "UPDATE tblSociosHuellas SET FechaAct = " + JetAccessRepository.SqlNow(_fingerprintDb) +
            " WHERE IdSocio = {0} AND EsEmpleado = {1} AND IdSucursal = {2} AND IdFamiliar = {3}",
            m.IdSocio, m.IsEmployee ? 1 : 0, m.IdSucursal, m.IdFamiliar);
    }

    /// <summary>
    /// Guarda la plantilla en tblSociosHuellas y en la tabla de origen del socio,
    /// familiar o empleado, y además la escribe como archivo .fpt.
    /// </summary>
    public void SaveTemplate(Member m, byte[] template)
    {
        // The file is written first; its errors are only logged, so the database writes below
        // still run when the folder cannot be written.
        SaveTemplateFile(m, template);

        int esEmpleado = m.IsEmployee ? 1 : 0;
        // Los empleados se guardan en tblSociosHuellas con sucursal 0.
        int sucursal = m.IsEmployee ? 0 : m.IdSucursal;

        // Delete then insert replaces any earlier row with the same four-part key, so saving twice
        // leaves one row rather than two.
        _db.Execute("DELETE FROM tblSociosHuellas WHERE IdSocio = {0} AND IdSucursal = {1} " +
                    "AND IdFamiliar = {2} AND EsEmpleado = {3}",
            m.IdSocio, sucursal, m.IdFamiliar, esEmpleado);

        // The new row gets Status 0 and a current FechaAct so LoadTemplates picks it up; name,
        // code and expiry are filled by the branch below.
        _db.Execute(
            "INSERT INTO tblSociosHuellas(IdSocio, IdSucursal, IdFamiliar, Prioridad, EsEmpleado, " +
            "ModificadoHuella, FechaAct, Huella, Status) VALUES({0}, {1}, {2}, 2, {3}, 1, " +
            "Now(), {4}, 0)",
            m.IdSocio, sucursal, m.IdFamiliar, esEmpleado, template);

        // Three cases by owner: employee, member (IdFamiliar 0) or family member; each copies the
        // template to its source table and refreshes only this owner's tblSociosHuellas row from
        // it.
        if (m.IsEmployee)
        {
            _db.Execute("UPDATE tblUsuarios SET Huella = {0} WHERE IdUsuario = {1}",
                template, m.IdSocio);
            _db.Execute("UPDATE tblSociosHuellas AS A INNER JOIN tblUsuarios AS B " +
                        "ON A.IdSocio = B.IdUsuario " +
                        "SET A.Socio = B.Usuario, A.CodigoSocio = 'USU' + RTRIM(B.IdUsuario), " +
                        "A.FechaVencimiento = '01/01/2100' WHERE A.EsEmpleado = 1 AND A.IdSocio = {0}",
                m.IdSocio);
        }
        else if (m.IdFamiliar == 0)
        {
            _db.Execute("UPDATE tblSocios SET Huella = {0}, Modificado = 1 WHERE IdSocio = {1} AND IdSucursal = {2}",
                template, m.IdSocio, m.IdSucursal);
            _db.Execute("UPDATE tblSociosHuellas AS A INNER JOIN tblSocios AS B " +
                        "ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal " +
                        "SET A.Socio = B.Nombres, A.CodigoSocio = B.CodigoBarras, " +
                        "A.FechaVencimiento = B.FechaVencimiento WHERE A.EsEmpleado = 0 " +
                        "AND A.IdSocio = {0} AND A.IdSucursal = {1} AND A.IdFamiliar = 0",
                m.IdSocio, m.IdSucursal);
        }
        else
        {
            _db.Execute("UPDATE tblFamiliares SET Huella = {0}, Modificado = 1 " +
                        "WHERE IdSocio = {1} AND IdSucursal = {2} AND IdFamiliar = {3}",
                template, m.IdSocio, m.IdSucursal, m.IdFamiliar);
            // The family row takes the member's expiry, as SyncFromMembers gives it.
            _db.Execute("UPDATE (tblSociosHuellas AS A INNER JOIN tblFamiliares AS B " +
                        "ON A.IdSocio = B.IdSocio AND A.IdSucursal = B.IdSucursal AND A.IdFamiliar = B.IdFamiliar) " +
                        "INNER JOIN tblSocios AS C ON A.IdSocio = C.IdSocio AND A.IdSucursal = C.IdSucursal " +
                        "SET A.Socio = B.Familiar, A.CodigoSocio = B.CodigoFamiliar, A.FechaVencimiento = C.FechaVencimiento " +
                        "WHERE A.EsEmpleado = 0 AND A.IdSocio = {0} AND A.IdSucursal = {1} AND A.IdFamiliar = {2}",
                m.IdSocio, m.IdSucursal, m.IdFamiliar);
        }

        // Runs after all writes so tblInterfaceZK is flagged for the saved template; a failure
        // there is logged as a warning and not thrown.
        MarkInterfaceZkModified(m);
    }

    public IReadOnlyList<Member> SearchMembers(string text, bool employees)
    {
        // The trimmed text is escaped and wrapped, so ana becomes %ana% and matches anywhere in
        // the name or code.
        string pattern = "%" + EscapeLike(text.Trim()) + "%";

        if (!employees)
        {
            // Member results carry IdFamiliar 0 and EsEmpleado 0 and are capped at the 200 newest
            // by FechaAlta, so family members are not searched here.
            return _db.Query(
                // Se excluyen socios bloqueados (Status<>0).
                "SELECT TOP 200 CodigoBarras AS CodigoSocio, Nombres AS Socio, FechaVencimiento, " +
                "IdSocio, IdSucursal, 0 AS IdFamiliar, 0 AS EsEmpleado " +
                "FROM tblSocios WHERE Status = 0 AND (Nombres LIKE {0} OR CodigoBarras LIKE {0}) " +
                "ORDER BY FechaAlta DESC",
                r => MemberMapper.FromRecord(r),
                pattern);
        }

        // Employees match on Usuario only and get code USU plus the id; FechaVencimiento is the
        // current time.
        return _db.Query(
            "SELECT 'USU' & IdUsuario AS CodigoSocio, Usuario AS Socio, Now() AS FechaVencimiento, " +
            "IdUsuario AS IdSocio, 0 AS IdSucursal, 0 AS IdFamiliar, 1 AS EsEmpleado " +
            "FROM tblUsuarios WHERE Status = 0 AND Usuario LIKE {0} ORDER BY Usuario",
            r => MemberMapper.FromRecord(r),
            pattern);
    }

    private static string EscapeLike(string text)
    {
        // Escapes LIKE wildcards with brackets: 50%_off becomes 50[%][_]off. The [ is replaced
        // first; done later, it would also rewrite the brackets just added.
        return text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
    }

    private void SaveTemplateFile(Member m, byte[] template)
    {
        try
        {
            string folder = System.IO.Path.Combine(_serverPath, "Huellas");
            System.IO.Directory.CreateDirectory(folder);
            // Employees, and members whose code has no letters or digits, use USU plus IdSocio;
            // otherwise the code is stripped to letters and digits, e.g. A-12 3 gives A123.fpt. A
            // later save with the same name overwrites the file.
            string fileName = m.IsEmployee || new string(m.Code.Where(char.IsLetterOrDigit).ToArray()).Length == 0
                ? $"USU{m.IdSocio}.fpt"
                : new string(m.Code.Where(char.IsLetterOrDigit).ToArray()) + ".fpt";
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, fileName), template);
        }
        catch (Exception ex)
        {
            _log.Error("No se pudo guardar el archivo .fpt de la huella", ex);
        }
    }

    /// <summary>
    /// Marca como modificada la fila de tblInterfaceZK del socio.
    /// </summary>
    private void MarkInterfaceZkModified(Member m)
    {
        try
        {
            // Sets Modificado and all five ModificadoHuella flags; employees are matched with
            // branch 0, the same branch SaveTemplate stores them under.
            _db.Execute("UPDATE tblInterfaceZK SET Modificado = 1, ModificadoHuella1 = 1, " +
                        "ModificadoHuella2 = 1, ModificadoHuella3 = 1, ModificadoHuella4 = 1, ModificadoHuella5 = 1 " +
                        "WHERE IdSocio = {0} AND IdSucursalSocio = {1} AND IdFamiliar = {2} AND EsEmpleado = {3}",
                m.IdSocio, m.IsEmployee ? 0 : m.IdSucursal, m.IdFamiliar, m.IsEmployee ? 1 : 0);
        }
        catch (Exception ex)
        {
            _log.Warn("No se pudo marcar tblInterfaceZK como modificada: " + ex.Message);
        }
    }
}

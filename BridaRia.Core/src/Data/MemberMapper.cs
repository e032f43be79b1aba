/*
 * Builds Member objects from query rows, reading the fixed columns directly and the locker and
 * no-fingerprint columns only when the query selected them.
 */
using System.Data;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Data;

internal static class MemberMapper
{
    /// <summary>
    /// idSucursalColumn lets a query expose the branch under another column name. EsEmpleado counts
    /// as true for any value above 0.
    /// </summary>
    public static Member FromRecord(IDataRecord record, string idSucursalColumn = "IdSucursal")
    {
        return new Member(
            IdSocio: record.GetLong("IdSocio"),
            IdSucursal: record.GetInt(idSucursalColumn),
            IdFamiliar: record.GetInt("IdFamiliar"),
            IsEmployee: record.GetInt("EsEmpleado") > 0,
            Name: record.GetText("Socio"),
            Code: record.GetText("CodigoSocio"),
            ExpirationDate: record.GetDateOr("FechaVencimiento", Member.NoExpiration))
        {
            HasNoFingerprint = HasColumn(record, "SinHuella") && record.GetInt("SinHuella") != 0,
            HasLocker = HasColumn(record, "TieneLocker") && record.GetInt("TieneLocker") != 0,
            LockerExpirationDate = HasColumn(record, "FechaVencimientoLocker")
                ? record.GetDateOr("FechaVencimientoLocker", Member.NoExpiration)
                : Member.NoExpiration,
        };
    }

    /// <summary>
    /// Linear, case-insensitive scan of the row's column names; optional columns absent from a
    /// query leave the flags false and the locker expiry at NoExpiration.
    /// </summary>
    private static bool HasColumn(IDataRecord record, string name)
    {
        for (int i = 0; i < record.FieldCount; i++)
        {
            if (string.Equals(record.GetName(i), name, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

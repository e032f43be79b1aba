using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace BridaRia.Core.Data;

/// <summary>
/// Sesión de base de datos compartida; <b>una sola conexión</b> por instancia.
/// <para>
/// El fin de esto es no volver a abrir la conexión en cada consulta, y que varios
/// hilos no se peleen por la base de datos.
/// </para>
/// </summary>
public sealed class DbSession : IDisposable
{
    /// <summary>
    /// Matches {n}, where n is one or more digits and indexes args.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.Compiled);
    /// <summary>
    /// A single lock for the whole session: every command and reader runs under it, so callers on
    /// several threads queue up.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<DbConnection> _factory;
    private DbConnection? _connection;
    private bool _disposed;

    private DbSession(Func<DbConnection> factory, DbProviderKind kind, string description)
    {
        _factory = factory;
        Kind = kind;
        Description = description;
    }

    public DbProviderKind Kind { get; }

    /// <summary>Texto corto para la bitácora; nunca lleva contraseñas.</summary>
    public string Description { get; }

    /// <summary>
    /// Persist Security Info=false keeps the password out of the connection string once the
    /// connection is open. The password is added only when non-empty, and Description is just the
    /// file path.
    /// </summary>
    public static DbSession ForOleDb(string provider, string databasePath, string password)
    {
        OleDbConnectionStringBuilder builder = new()
        {
            Provider = provider,
            DataSource = databasePath,
            ["Mode"] = "ReadWrite",
            ["Persist Security Info"] = false
        };

        // Con Jet se fija además el modo de bloqueo.
        if (provider.Contains("Jet", StringComparison.OrdinalIgnoreCase))
        {
            builder["Jet OLEDB:Database Locking Mode"] = 1;
            if (password.Length > 0)
            {
                builder["Jet OLEDB:Database Password"] = password;
            }
        }
        else if (password.Length > 0)
        {
            builder["Jet OLEDB:Database Password"] = password;
        }

        string connectionString = builder.ConnectionString;
        return new DbSession(() => new OleDbConnection(connectionString), DbProviderKind.OleDb, databasePath);
    }

    public static DbSession ForSqlServer(string server, string database, string user, string password, bool integrated, bool encrypt, bool trustServerCertificate)
    {
        SqlConnectionStringBuilder builder = new()
        {
            DataSource = server,
            InitialCatalog = database,
            Encrypt = encrypt,
            TrustServerCertificate = trustServerCertificate
        };

        // With integrated security, user and password are ignored.
        if (integrated)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = user;
            builder.Password = password;
        }

        string connectionString = builder.ConnectionString;
        return new DbSession(() => new SqlConnection(connectionString), DbProviderKind.SqlServer, $"{server}/{database}");
    }

    public void Open()
    {
        lock (_gate)
        {
            EnsureOpen();
        }
    }

    /// <summary>
    /// Primer valor de la primera fila. Los marcadores van entre llaves: <c>{0}</c>, <c>{1}</c>...
    /// y se convierten en los parámetros <c>@p0</c> o <c>?</c> de cada proveedor.
    /// </summary>
    public T? Scalar<T>(string sql, params object?[] args)
    {
        // An empty result or NULL gives default(T). Nullable targets convert to their underlying
        // type, so an int read as long? becomes a long. A value that cannot convert throws.
        lock (_gate)
        {
            using DbCommand command = Build(sql, args);
            object? value = command.ExecuteScalar();
            if (value is null or DBNull)
            {
                return default;
            }

            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T?)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Cantidad de filas afectadas.</summary>
    public int Execute(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using DbCommand command = Build(sql, args);
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Las filas hay que convertirlas a objetos aquí, con <paramref name="map"/>:
    /// el lector no sobrevive al lock.
    /// </summary>
    public List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object?[] args)
    {
        // map runs inside the lock on a live reader. It must copy what it needs, because the
        // record is invalid once the reader is disposed.
        lock (_gate)
        {
            using DbCommand command = Build(sql, args);
            using DbDataReader reader = command.ExecuteReader();
            List<T> list = new();
            while (reader.Read())
            {
                list.Add(map(reader));
            }

            return list;
        }
    }

    public T? QueryFirst<T>(string sql, Func<IDataRecord, T> map, params object?[] args) where T : class
    {
        lock (_gate)
        {
            using DbCommand command = Build(sql, args);
            using DbDataReader reader = command.ExecuteReader();
            // Only the first row is mapped and the rest are discarded. No rows gives null.
            return reader.Read() ? map(reader) : null;
        }
    }

    public bool Exists(string sql, params object?[] args)
    {
        lock (_gate)
        {
            using DbCommand command = Build(sql, args);
            using DbDataReader reader = command.ExecuteReader();
            // True when the query returns at least one row, whatever its values.
            return reader.Read();
        }
    }

    /// <summary>
    /// Columna que puede no existir en una versión vieja de la base.
    /// Se pregunta por el esquema en vez de ir capturando errores.
    /// </summary>
    public bool ColumnExists(string table, string column)
    {
        lock (_gate)
        {
            // The table name is the third schema restriction, so a missing table gives no rows and
            // returns false. Column names compare case-insensitively.
            DataTable schema = EnsureOpen().GetSchema("Columns", new[] { null, null, table, null });
            foreach (DataRow row in schema.Rows)
            {
                if (string.Equals(row["COLUMN_NAME"]?.ToString(), column, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The caller must hold _gate. Any state other than Open disposes the old connection and opens
    /// a new one, so a dropped connection recovers on the next call.
    /// </summary>
    private DbConnection EnsureOpen()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DbSession));
        }

        if (_connection is not null && _connection.State == ConnectionState.Open)
        {
            return _connection;
        }

        _connection?.Dispose();
        _connection = _factory();
        _connection.Open();
        return _connection;
    }

    private DbCommand Build(string sql, object?[] args)
    {
        DbConnection connection = EnsureOpen();
        DbCommand command = connection.CreateCommand();

        int ordinal = 0;
        // Each placeholder occurrence gets its own parameter, in order of appearance, because OLE
        // DB binds ? by position. Example: "a={1} AND b={0}" with args (x, y) becomes "a=@p0 AND
        // b=@p1" or "a=? AND b=?", bound y then x. An index beyond args throws.
        command.CommandText = Placeholder.Replace(sql, match =>
        {
            int index = int.Parse(match.Groups[1].Value);
            object? value = args[index];
            string marker = Kind == DbProviderKind.SqlServer ? $"@p{ordinal}" : "?";
            ordinal++;

            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = Kind == DbProviderKind.SqlServer ? marker : $"p{ordinal}";
            // null becomes DBNull so the parameter is sent as SQL NULL.
            parameter.Value = value ?? DBNull.Value;

            // Las fechas en Access van como fecha y no como texto.
            if (value is DateTime && Kind == DbProviderKind.OleDb)
            {
                ((OleDbParameter)parameter).OleDbType = OleDbType.Date;
            }

            command.Parameters.Add(parameter);
            return marker;
        });

        return command;
    }

    /// <summary>
    /// Later calls throw ObjectDisposedException from EnsureOpen. Calling Dispose twice does no
    /// harm.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
    }
}

/// <summary>
/// Lectura de columnas tipadas de un <see cref="IDataRecord"/>.
/// Evitan que se repita por todos lados el <c>Convert.ToInt32(dr["x"])</c> con su
/// comprobación de nulos.
/// </summary>
public static class DataRecordExtensions
{
    /// <summary>
    /// NULL reads as 0, so a stored 0 and a NULL look the same.
    /// </summary>
    public static int GetInt(this IDataRecord record, string column)
    {
        object value = record[column];
        return value is null or DBNull ? 0 : Convert.ToInt32(value);
    }

    public static long GetLong(this IDataRecord record, string column)
    {
        object value = record[column];
        return value is null or DBNull ? 0L : Convert.ToInt64(value);
    }

    public static string GetText(this IDataRecord record, string column)
    {
        object value = record[column];
        // Text is trimmed, so " 12 " gives "12".
        return value is null or DBNull ? string.Empty : value.ToString()!.Trim();
    }

    public static DateTime GetDateOr(this IDataRecord record, string column, DateTime fallback)
    {
        object value = record[column];
        if (value is null or DBNull)
        {
            return fallback;
        }

        // Values that are not dates are parsed with the current culture. Text that cannot be
        // parsed gives the fallback.
        return value is DateTime date ? date : (DateTime.TryParse(value.ToString(), out DateTime parsed) ? parsed : fallback);
    }

    /// <summary>
    /// Returns null for NULL and for any value that is not a byte array.
    /// </summary>
    public static byte[]? GetBytes(this IDataRecord record, string column) => record[column] as byte[];
}

/// <summary>Inicio y fin de un rango de horario.</summary>
public sealed record TimeWindow(string Start, string End);

namespace BridaRia.Core.Data;

/// <summary>Database engine the access data lives in.</summary>
public enum DbProviderKind
{
    /// <summary>
    /// OleDb is the zero value, so an unset DbProviderKind means OleDb.
    /// </summary>
    OleDb,
    SqlServer,
}

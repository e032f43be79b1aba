namespace BridaRia.Core.Domain;

/// <summary>Registro de acceso leído del reloj ZK.</summary>
public sealed record ZkAccess(long IdAccesoZK, Member Member, DateTime CapturedAt);

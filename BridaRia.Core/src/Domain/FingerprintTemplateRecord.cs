namespace BridaRia.Core.Domain;

/// <summary>Plantilla persistente de un socio.</summary>
public sealed record FingerprintTemplateRecord(Member Member, byte[] Template);

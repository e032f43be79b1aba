namespace BridaRia.Core.Domain;

/// <summary>Resultado decidido de una verificación de huella.</summary>
public sealed record AccessResult(Member Member, AccessDecision Decision, AccessTone Tone, DateTime Timestamp)
{
    /// <summary>
    /// IsGranted and Message read through to Decision, so the result never holds its own grant flag
    /// or text that could disagree with the decision.
    /// </summary>
    public bool IsGranted => Decision.IsGranted;
    public string Message => Decision.Message;

    /// <summary>Mensaje de celebración del acceso.</summary>
    public AccessCelebration Celebration { get; init; } = AccessCelebration.None;

    /// <summary>Compromiso de gimnasio del socio: visitas, constancia y ritmo.</summary>
    public AccessEngagement Engagement { get; init; } = AccessEngagement.None;

    /// <summary>Días que le quedan al socio.</summary>
    public int DaysLeft { get; init; }

    /// <summary>La membresía vence este mes.</summary>
    public bool ExpiresThisMonth { get; init; }

    /// <summary>El socio tiene pendiente su autorización de acceso.</summary>
    public bool PendingWaiver { get; init; }
}

/*
 * Exposes the current time through one property so callers can substitute a fixed clock.
 */
namespace BridaRia.Core.Services;

public interface IClock
{
    DateTime Now { get; }
}

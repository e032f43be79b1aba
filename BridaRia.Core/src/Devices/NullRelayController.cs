using System.Threading.Tasks;

namespace BridaRia.Core.Devices;

/// <summary>
/// Puerta apagada: permitir el acceso no abre nada.
/// </summary>
public sealed class NullRelayController : IRelayController
{
    public string Problem => "";

    public bool IsDoorExpected => false;

    /// <summary>
    /// The accessors are empty, so handlers are never stored or invoked. The problem never changes.
    /// </summary>
    public event System.Action? ProblemChanged { add { } remove { } }

    public void Prepare()
    {
    }

    /// <summary>
    /// Reports success so that access goes ahead as if the door had opened.
    /// </summary>
    public Task<bool> OpenAsync() => Task.FromResult(true);

    public Task CloseAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }
}

using System.Net.Http.Json;
using System.Text.Json;
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Domain;

namespace BridaRia.Core.Notifications;

/// <summary>
/// Sends a message after a member enters. Implementations fail silently so notification
/// problems never interrupt the member's access.
/// </summary>
public interface IAccessNotifier
{
    string Name { get; }
    bool IsEnabled { get; }
    Task NotifyAsync(AccessResult result, CancellationToken cancellationToken);
}

using BridaRia.Core.Config;
using BridaRia.Core.Devices;
using BridaRia.Core.Logging;
using BridaRia.Core.Notifications;
using BridaRia.Core.Rules;
using BridaRia.Core.Services;
using BridaRia.Core.Web;
using Microsoft.Data.Sqlite;

namespace BridaRia.Core.Tests;

/// <summary>A clock the test sets.</summary>
public sealed class FixedClock(DateTime now) : IClock
{
    public DateTime Now { get; set; } = now;
}

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("bridaria-").FullName;

    public string File(string name, string text)
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>
/// The station in web mode as the start joins it: a LocalStore in a temporary folder, the
/// LocalAccessRepository over it, AccessValidator and AccessOrchestrator.
/// </summary>
public sealed class WebStation : IDisposable
{
    public static readonly DateTime Now = new(2026, 12, 15, 10, 30, 0);

    public TempFolder Folder { get; } = new();
    public FixedClock Clock { get; } = new(Now);
    public LocalStore Store { get; }
    public LocalAccessRepository Repo { get; }

    public WebStation()
    {
        Store = LocalStore.Open(WebSettings.DataDirectory(Folder.Path));
        Repo = new LocalAccessRepository(Store, Clock, "Entrada");
    }

    public AccessOrchestrator Orchestrator(AccessSettings settings, IRelayController? relay = null, params IAccessNotifier[] notifiers) =>
        new(Repo, new AccessValidator(Repo, settings, Clock), relay ?? new NullRelayController(), notifiers, settings, Clock, NullLog.Instance);

    /// <summary>Stores a member and hands back the Member the repository gives for it.</summary>
    public Domain.Member Add(LocalMember member)
    {
        Store.UpsertMembers([member]);
        return LocalAccessRepository.ToMember(member);
    }

    public static LocalMember Member(long id, DateTime? expires, string code = "", string card = "", int? sessions = null,
        DateTime? birth = null, bool waiver = true, string phone = "", string name = "Ana Ruiz") =>
        new(id, 1, name, code.Length > 0 ? code : "S" + id, card, phone, 0, expires, null, null, sessions, birth, waiver, null);

    public void Dispose() => Folder.Dispose();
}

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

    /// <summary>Rejections the store holds.</summary>
    public int Rejections()
    {
        using var db = new SqliteConnection("Data Source=" + Store.Path);
        db.Open();
        using var count = db.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM Rechazos";
        return Convert.ToInt32(count.ExecuteScalar());
    }

    public void Dispose() => Folder.Dispose();

    /// <summary>Waits, at most five seconds, for what runs in the background.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 5000; waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }
}

/// <summary>A serial line to a relay that records what is written, or fails as a port that stopped answering.</summary>
public sealed class RecordingLine : ISerialLine
{
    public List<byte[]> Writes { get; } = [];
    public bool Fails { get; init; }
    public bool IsOpen { get; private set; } = true;

    public void Write(byte[] data)
    {
        if (Fails) throw new IOException("El puerto no responde");
        lock (Writes) Writes.Add(data);
    }

    public void Dispose() => IsOpen = false;
}

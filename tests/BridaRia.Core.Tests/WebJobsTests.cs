/*
 * Runs the web jobs end to end against a WebPanelHost that each test starts over HTTP and HTTPS
 * and disposes afterwards. The jobs covered are WebSync's download-and-upload cycle, the
 * enrollment request watcher, the fingerprint repository online and offline, and the mail and
 * WhatsApp notifiers. The jobs reach the panel only through WebApiClient or the notifiers'
 * HttpClient. The outcome is checked in the station's local store and in the mails and messages
 * the panel records.
 */
using System.Net;
using System.Net.Sockets;
using BridaRia.Core.Config;
using BridaRia.Core.Logging;
using BridaRia.Core.Notifications;
using BridaRia.Core.Web;

namespace BridaRia.Core.Tests;

/// <summary>The web jobs through WebApiClient against the panel stand-in.</summary>
public class WebJobsTests
{
    private static WebStation StationToday()
    {
        // The panel counts prior visit days against its own date, so the station runs on today.
        var station = new WebStation();
        // Ten in the morning of the real day, so the dates the panel works out and the local
        // counts agree.
        station.Clock.Now = DateTime.Today.AddHours(10);
        return station;
    }

    [Fact]
    public async Task SyncCycle_BringsEverythingDown_SendsTheQueuedVisitUp_ThenAChangeIncrementally()
    {
        await using var panel = await WebPanelHost.StartAsync();
        using var station = StationToday();
        using var api = new WebApiClient(panel.Settings);
        var photos = Path.Combine(station.Folder.Path, "fotos");
        // WebSync writes into the station's store and saves photos in the folder given here.
        var sync = new WebSync(station.Store, api, panel.Settings, photos, station.Clock, NullLog.Instance);
        // Queued locally before the first cycle, so that cycle has a visit to upload.
        station.Repo.InsertVisit(new Domain.Member(1001, 1, 0, false, "Ana Ruiz", "S1001", DateTime.Today.AddYears(1)), false, 0);

        sync.RunCycle();

        Assert.Null(sync.LastProblem);
        Assert.Equal((4, 2, 2, 0), station.Store.Counts());
        Assert.Equal("Diego Torres", station.Store.FindMemberByCard("0012345678")?.Name);
        Assert.Equal(("Centro", "Gimnasio Demo"), station.Repo.GetBranch(1));
        Assert.True(sync.IsEnroller);
        Assert.NotNull(WebSync.LogoFile(Path.GetDirectoryName(station.Store.Path)!));
        // Photos are saved under each record's code, so both members and users get a file.
        Assert.True(File.Exists(Path.Combine(photos, "S1004.jpg")));
        Assert.True(File.Exists(Path.Combine(photos, "USU1.jpg")));
        Assert.Equal(2, station.Store.VisitsOn(false, 1001, new DateTime(2026, 11, 22)));
        // The visit went up and came back in the history without counting twice.
        Assert.Equal(1, station.Store.VisitsOn(false, 1001, DateTime.Today));
        Assert.Equal(12, station.Store.PreviousVisitDays(1003));

        // Changes one member's expiry on the panel. The second cycle fetches only changes and must
        // still bring it down.
        await panel.PanelAsync("/panel/socios/1002", new { vence = "2027-12-31" });
        sync.RunCycle();

        Assert.Equal(new DateTime(2027, 12, 31), station.Store.FindMember(1002)?.Expires);
    }

    [Fact]
    public async Task EnrollmentRequest_IsHandedOutOnce_AndProgressAnswersStopOnceStopped()
    {
        await using var panel = await WebPanelHost.StartAsync();
        using var api = new WebApiClient(panel.Settings);
        // The condition always returns true, so every poll may hand out requests.
        using var watcher = new EnrollmentRequestWatcher(api, () => true, NullLog.Instance);
        var requests = new List<EnrollmentRequest>();
        watcher.Requested += requests.Add;
        var id = (await panel.PanelAsync("/panel/solicitudes", new { id = 1003, esEmpleado = false })).GetProperty("idSolicitud").GetInt64();

        // Poll, release, poll: the request goes out on the first poll and is not handed out again
        // after the release.
        watcher.Poll();
        watcher.Release();
        watcher.Poll();

        var request = Assert.Single(requests);
        Assert.Equal(id, request.Id);
        Assert.Equal((1003L, "Carla Mendoza"), (request.Member.IdSocio, request.Member.Name));
        // ReportProgress returns false while the request is running and true once the panel has
        // stopped it.
        Assert.False(watcher.ReportProgress(id, EnrollmentState.Capturing, 1, "Coloca el dedo"));
        await panel.PanelAsync($"/panel/solicitudes/{id}/detener", new { });
        Assert.True(watcher.ReportProgress(id, EnrollmentState.Capturing, 2, "Coloca el dedo"));
    }

    [Fact]
    public async Task FingerprintRepository_SavesToThePanelAndLocally_SearchesThePanel_AndFallsBackOffline()
    {
        await using var panel = await WebPanelHost.StartAsync();
        using var station = StationToday();
        using var api = new WebApiClient(panel.Settings);
        var member = station.Add(WebStation.Member(1002, DateTime.Today.AddDays(30), name: "Bruno Diaz"));
        var repo = new LocalFingerprintRepository(station.Store, api, station.Clock, NullLog.Instance);
        byte[] template = [1, 2, 3, 4];

        // One save goes both to the panel and to the local store: the local load returns the
        // template, and the panel page returns it Base64-encoded.
        repo.SaveTemplate(member, template);

        Assert.Equal(template, Assert.Single(repo.LoadTemplates(30, false)).Template);
        var page = api.Call("huellas", new Dictionary<string, object?> { ["cursor"] = "2" });
        Assert.Equal(Convert.ToBase64String(template), Assert.Single(page.GetProperty("huellas").EnumerateArray()).GetProperty("huella").GetString());
        // Online searches go to the panel, and the flag picks users instead of members.
        Assert.Equal(1003, Assert.Single(repo.SearchMembers("carla", false)).IdSocio);
        Assert.Equal(1, Assert.Single(repo.SearchMembers("elena", true)).IdSocio);

        // The client points at a port that was just closed, so every call fails and the search
        // falls back to the local store, which holds only the member added above.
        using var offline = new WebApiClient(panel.Settings with { ServerUrl = "http://127.0.0.1:" + ClosedPort() });
        var local = new LocalFingerprintRepository(station.Store, offline, station.Clock, NullLog.Instance);
        Assert.Equal(1002, Assert.Single(local.SearchMembers("bruno", false)).IdSocio);
    }

    [Fact]
    public async Task Notifiers_SendAGrantedVisitToTheMailServiceAndTwilio()
    {
        await using var panel = await WebPanelHost.StartAsync();
        using var station = StationToday();
        var member = station.Add(WebStation.Member(1001, DateTime.Today.AddDays(60), phone: "5512345678"));
        var sid = panel.State.Twilio.AccountSid;
        // Both notifiers take all their targets from these settings, and the mail service and the
        // Twilio endpoint are both served by the panel.
        var settings = new AccessSettings
        {
            EmailEnabled = true, EmailWebServiceUrl = panel.HttpUrl + "/correo", EmailTo = "recepcion@gimnasio.example",
            EmailSession = "correo.cfg", EmailSubject = "Acceso de {socio}", EmailBody = "{socio} ({codigobarras})",
            WhatsAppEnabled = true, TwilioAccountSid = sid, TwilioAuthToken = panel.State.Twilio.AuthToken,
            TwilioUrl = $"{panel.HttpsUrl}/2010-04-01/Accounts/{sid}/Messages.json",
            WhatsAppFrom = "14155238886", CountryCode = "52", WhatsAppContentSid = "HXdemo", PartnerName = "Gimnasio Demo",
        };
        using var http = new HttpClient();
        // Accepts only the panel's own certificate, matched by thumbprint, so the WhatsApp call
        // can go over HTTPS.
        using var trusting = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == panel.Certificate.Thumbprint,
        });
        // The notifiers are given a granted result from a real pass.
        var result = station.Orchestrator(settings).Process(member);
        Assert.True(result.IsGranted);

        await new EmailNotifier(settings, http, NullLog.Instance).NotifyAsync(result, CancellationToken.None);
        await new WhatsAppNotifier(settings, station.Repo, trusting, NullLog.Instance).NotifyAsync(result, CancellationToken.None);

        Assert.Equal("Correo para recepcion@gimnasio.example: Acceso de Ana Ruiz / Ana Ruiz (S1001)", Assert.Single(panel.State.Mails));
        // The country code is put in front of the stored phone number in the WhatsApp address.
        Assert.Contains("whatsapp:+525512345678", Assert.Single(panel.State.WhatsApps));
    }

    private static int ClosedPort()
    {
        // Port 0 makes the OS pick a free port. Stopping the listener leaves that port with
        // nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

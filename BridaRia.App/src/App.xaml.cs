/*
 * Builds the whole station in OnStartup in a fixed order: log, settings, data, door relay and
 * notifiers, reader, then the view model and window, ending by awaiting the view model's
 * initialization. The data side is either a local store that WebSync fills from the web, when
 * [WEB] is enabled, or Access sessions. Every disposable part goes through Own, so OnExit releases
 * all of them whether startup finished or failed. Enrollment can be opened from the view model,
 * from a web request or from the tray, and every path goes through OpenEnroll, which reloads
 * templates after a save. CreateReader falls back to a simulated reader whenever no real SDK can
 * be used, so the station still starts without one.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using BridaRia.App.Devices;
using BridaRia.App.Services;
using BridaRia.App.ViewModels;
using BridaRia.App.Views;
using BridaRia.Core.Config;
using BridaRia.Core.Data;
using BridaRia.Core.Devices;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Logging;
using BridaRia.Core.Media;
using BridaRia.Core.Notifications;
using BridaRia.Core.Rules;
using BridaRia.Core.Services;
using BridaRia.Core.Web;

namespace BridaRia.App;

/// <summary>
/// El arranque: lee cfgLocal.ini y cfgServidor.ini junto al programa, crea cada parte y las une.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Every disposable part created at start, kept in creation order so OnExit can walk it back to
    /// front.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    /// <summary>
    /// Starts as NullLog so the field is never null; OnStartup replaces it before doing anything
    /// else.
    /// </summary>
    private ILog _log = NullLog.Instance;

    /// <summary>
    /// The override can only be async void, so nothing awaits this method; every failure after the
    /// log exists is caught inside it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var appDirectory = AppContext.BaseDirectory;
        var logsDirectory = Path.Combine(appDirectory, "logs");
        // QuietLog wraps the file log so that a failure while writing the log does not break the
        // program.
        _log = new QuietLog(new FileLog(logsDirectory));
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0";
        _log.Info($"Inicio del programa, versión {version}");

        try
        {
            var settings = AccessSettings.Load(appDirectory);
            WebSettings web;
            try
            {
                // A rejected [WEB] section is shown with its own message only and ends the program
                // with exit code 1, apart from the general start failure below.
                web = WebSettings.Load(appDirectory);
            }
            catch (InvalidOperationException ex)
            {
                _log.Error("Configuración [WEB] rechazada", ex);
                MessageBox.Show(ex.Message, "BridaRia", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            var clock = SystemClock.Instance;

            // Datos: la copia local sincronizada con la web, o la base de Access.
            IAccessRepository repo;
            IFingerprintRepository fingerprints;
            WebSync? sync = null;
            EnrollmentRequestWatcher? requests = null;
            // Computed in both modes because the photo locator below uses it, although only for
            // the logo when sync exists.
            var dataDirectory = WebSettings.DataDirectory(appDirectory);
            if (web.Enabled)
            {
                var store = LocalStore.Open(dataDirectory);
                var api = Own(new WebApiClient(web));
                repo = new LocalAccessRepository(store, clock, web.ReaderSerial);
                // Both local repositories share the one store that the sync fills.
                fingerprints = new LocalFingerprintRepository(store, api, clock, _log);
                sync = Own(new WebSync(store, api, web, settings.PhotosPath, clock, _log));
                // On a first run with no local data, one full cycle runs on a worker thread before
                // the screen is built, so the first lookups find members; only then is Start
                // called.
                if (!sync.HasData) await Task.Run(sync.RunCycle);
                sync.Start();
                // A non-null copy of sync for the lambda, which the watcher calls to ask whether
                // this station may enroll.
                var enroller = sync;
                requests = Own(new EnrollmentRequestWatcher(api, () => enroller.IsEnroller, _log));
                requests.Start();
            }
            else
            {
                var db = Own(DbSession.ForOleDb(settings.OleDbProvider, settings.DatabasePath, ""));
                // Fingerprints use a SQL Server session when so configured, otherwise the same
                // Access session, which is then owned only once.
                var fingerprintDb = settings.IsSqlServerFingerprints
                    ? Own(DbSession.ForSqlServer(settings.SqlServer, settings.SqlDatabase, settings.SqlUser, settings.SqlPassword,
                        settings.SqlIntegratedSecurity, settings.SqlEncrypt, settings.SqlTrustServerCertificate))
                    : db;
                repo = new JetAccessRepository(db, fingerprintDb);
                fingerprints = new JetFingerprintRepository(db, fingerprintDb, settings.ServerPath, _log);
                // The schema is ensured before SyncFromMembers, which only the main fingerprint
                // station runs.
                fingerprints.EnsureSchema();
                if (settings.IsMainFingerprintStation) fingerprints.SyncFromMembers();
            }

            // Reglas y puerta.
            var validator = new AccessValidator(repo, settings, clock);
            // DryRun swaps in a relay that opens no serial port; whichever relay is chosen is
            // prepared once here.
            IRelayController relay = settings.DryRun ? new NullRelayController() : new SerialRelayController(settings, _log);
            Own(relay).Prepare();
            var http = Own(new HttpClient());
            // Both notifiers send through the one owned HttpClient.
            IAccessNotifier[] notifiers = [new WhatsAppNotifier(settings, repo, http, _log), new EmailNotifier(settings, http, _log)];
            var orchestrator = new AccessOrchestrator(repo, validator, relay, notifiers, settings, clock, _log);
            var lookup = new BarcodeLookup(repo, settings.BranchId);

            var reader = Own(CreateReader(settings));

            // Pantalla.
            var photos = new PhotoLocator(settings, sync is null ? null : () => WebSync.LogoFile(dataDirectory));
            var sounds = Own(new AccessSoundPlayer(settings, _log));
            var viewModel = Own(new MainViewModel(settings, repo, fingerprints, orchestrator, lookup, reader, photos, _log, version)
            {
                Phrases = MotivationPhrases.Load(Path.Combine(appDirectory, MotivationPhrases.FileName)),
                RenewalPromos = ImageFolder.Unread(settings.ImagesPath),
                EnrollmentRequests = requests,
                RenewalVoiceHold = sounds.RenewalVoiceHold,
            });
            // Each result that is shown plays its sound.
            viewModel.ResultShown += sounds.Play;

            // Las entradas al registro de huella: el botón y el comando, un código tecleado de
            // un socio sin huella, el menú de la bandeja y las solicitudes de la web.
            viewModel.EnrollRequested += member => OpenEnroll(viewModel, member, null);
            if (requests is not null)
            {
                // BeginInvoke runs OpenEnroll on the window's thread, whatever thread raises
                // Requested, because it opens a window.
                requests.Requested += request =>
                    Dispatcher.BeginInvoke(() => OpenEnroll(viewModel, request.Member, request.Id));
            }

            // Light mode is turned on for the first reason that holds, in this order: the ini
            // setting, the web's light-client flag, then software rendering.
            if (settings.LightMode) viewModel.EnableLightMode("ModoLigero=1 en cfgLocal.ini");
            else if (sync?.IsLightClient == true) viewModel.EnableLightMode("cliente ligero según la web");
            else if (RenderQuality.IsSoftwareRendering) viewModel.EnableLightMode(RenderQuality.Describe());

            // The window is shown before InitializeAsync, so the screen appears while the view
            // model is still loading.
            var window = new MainWindow(viewModel, settings, _log);
            MainWindow = window;
            window.Show();

            // From the tray, enrollment opens with no member and no request, and Shutdown is
            // handed over as the way to end the program.
            Own(new TrayShell("BridaRia " + version, logsDirectory, () => OpenEnroll(viewModel, null, null), Shutdown));

            await viewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Any failure during start ends the program with exit code 1; OnExit still disposes
            // whatever was created up to that point.
            _log.Error("No se pudo iniciar el programa", ex);
            MessageBox.Show("No se pudo iniciar el programa: " + ex.Message, "BridaRia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Abre el registro de huella; al guardar una huella se recargan las plantillas para que el
    /// lector la reconozca de inmediato.
    /// </summary>
    private void OpenEnroll(MainViewModel viewModel, Member? member, long? requestId)
    {
        // Each opening gets a new enroll view model for the given member and request id, which are
        // both null when it is opened from the tray.
        var enroll = viewModel.CreateEnrollViewModel(member, requestId);
        // The reload is not awaited, so the dialog carries on while the templates load.
        enroll.TemplateSaved += () => _ = viewModel.ReloadTemplatesAsync();
        // ShowDialog blocks until the enroll window closes; as the main window owns it, it stays
        // above it.
        new EnrollWindow(enroll) { Owner = MainWindow }.ShowDialog();
    }

    /// <summary>
    /// El simulador si se pide o si la pantalla no usa lector; si no, el SDK que diga SdkLector.
    /// Si el SDK no se puede cargar, el simulador con el motivo como descripción.
    /// </summary>
    private IFingerprintService CreateReader(AccessSettings settings)
    {
        // The simulator settings are checked first, then screens without a reader, and each
        // simulator carries its reason as its description.
        if (settings.SimulateReader) return new SimulatedFingerprintService("SIMULADOR (Simulador=1)");
        if (!settings.UsesFingerprintReader) return new SimulatedFingerprintService("PANTALLA SIN LECTOR");

        try
        {
            // UareU wants the U.are.U SDK with requireReader false and falls back to the
            // simulator; any other value tries U.are.U with requireReader true, and otherwise uses
            // OneTouch.
            return settings.ReaderSdk switch
            {
                FingerprintSdk.UareU => UareU(settings, requireReader: false) ?? new SimulatedFingerprintService("SIN SDK U.are.U"),
                FingerprintSdk.OneTouch => OneTouch(settings),
                _ => UareU(settings, requireReader: true) ?? OneTouch(settings),
            };
        }
        catch (Exception ex)
        {
            // Any exception while loading an SDK leaves the station running on the simulator, with
            // the exception's message in its description.
            _log.Error("No se pudo cargar el SDK del lector", ex);
            return new SimulatedFingerprintService("SIN SDK DEL LECTOR: " + ex.Message);
        }
    }

    /// <summary>
    /// TryCreate gives null when U.are.U can't be used, and the callers above turn that null into a
    /// fallback.
    /// </summary>
    private IFingerprintService? UareU(AccessSettings settings, bool requireReader) =>
        UareUFingerprintService.TryCreate(settings.FarDenominator, settings.StoreAnsiTemplates, requireReader, _log);

    /// <summary>
    /// ReaderRestartMinutes becomes the restart interval handed to the OneTouch service.
    /// </summary>
    private IFingerprintService OneTouch(AccessSettings settings) =>
        new DigitalPersonaFingerprintService(settings.HighPriority, TimeSpan.FromMinutes(settings.ReaderRestartMinutes), _log);

    /// <summary>
    /// Records the part for disposal and returns it, so creation and ownership happen in a single
    /// expression.
    /// </summary>
    private T Own<T>(T part) where T : IDisposable
    {
        _owned.Add(part);
        return part;
    }

    /// <summary>
    /// Parts made later depend on earlier ones (WebSync gets the API client, the view model gets
    /// the reader), which is why they must go first.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Se liberan en orden inverso al que se crearon.
        for (var i = _owned.Count - 1; i >= 0; i--)
        {
            // Each Dispose is caught and logged on its own, so one failing part doesn't stop the
            // rest from being released.
            try { _owned[i].Dispose(); }
            catch (Exception ex) { _log.Warn("Error al cerrar: " + ex.Message); }
        }

        _log.Info("Fin del programa");
        base.OnExit(e);
    }
}

/*
 * Builds the access station's settings from two INI files. Load reads cfgLocal.ini from the app
 * folder and uses its SERVIDOR/RutaServidor value, or the app folder when that value is absent, to
 * find cfgServidor.ini. FromIni maps keys from both files onto one immutable object. Most keys
 * come from the local file, while branch, database and SQL Server keys come from the server file.
 * During that mapping, numeric values are defaulted or bounded and directories get a trailing
 * separator. The computed properties below then derive reader use, engagement options and the idle
 * prompt from the stored values.
 */
using BridaRia.Core.Engagement;
using BridaRia.Core.Services;

namespace BridaRia.Core.Config;

/// <summary>
/// Parsed by ParseSdk from HUELLA/SdkLector, where any unrecognized or empty value becomes Auto.
/// </summary>
public enum FingerprintSdk
{
    Auto,
    OneTouch,
    UareU
}

/// <summary>
/// Effective setup for the access application, combining cfgLocal.ini and cfgServidor.ini.
/// </summary>
public sealed class AccessSettings
{
    /// <summary>
    /// FromIni substitutes these two whenever the INI value reads as 0, which covers a missing,
    /// empty, non-numeric or explicit 0 value, so neither setting can be switched off from the
    /// file.
    /// </summary>
    public const int DefaultClearMilliseconds = 2000;
    public const int DefaultTemplateDays = 30;
    /// <summary>
    /// These two are only fallbacks for a missing or non-numeric key: an explicit
    /// MinutosReinicioLector=0 survives and disables restarts, and an explicit UmbralFAR is passed
    /// through Numbers.Clamp with bounds 1000 and 10000000.
    /// </summary>
    public const int DefaultReaderRestartMinutes = 5;
    public const int DefaultFarDenominator = 100000;

    /// <summary>
    /// The initializers below apply only when an instance is built directly; FromIni assigns every
    /// property and passes its own fallbacks to the INI getters.
    /// </summary>
    public string AppDirectory { get; init; } = "";
    public string LocalIniPath { get; init; } = "";
    public string ServerIniPath { get; init; } = "";

    /// <summary>
    /// Directory that holds cfgServidor.ini, stored with a trailing separator; it is also the base
    /// for the default Fotos folder of PhotosPath.
    /// </summary>
    public string ServerPath { get; init; } = "";

    public int TemplateDays { get; init; } = DefaultTemplateDays;
    public int ClearMilliseconds { get; init; } = DefaultClearMilliseconds;
    public bool ExternalRelayProgram { get; init; }
    public bool NoFingerprint { get; init; }
    public bool IsArduino { get; init; }
    public bool FastValidation { get; init; }
    /// <summary>
    /// COM port of the door relay; FromIni turns a missing or 0 PuertoPuerta into 1.
    /// </summary>
    public int DoorComPort { get; init; } = 1;
    public bool SkipDebtValidation { get; init; }
    public int RepeatAccessMinutes { get; init; }
    public int RepeatAccessMinutesEmployee { get; init; }
    public bool MemberWithCard { get; init; }
    public bool BlockToday { get; init; }
    public bool TriplePass { get; init; }
    public bool SkipSavingVisits { get; init; }
    public bool FingerprintRegistration { get; init; }
    public bool OrderByHour { get; init; }
    public bool HideRecentMembers { get; init; }
    public bool HighPriority { get; init; }
    public bool ShowEnrollButton { get; init; }
    public bool AllowMinimize { get; init; }
    public int RelayType { get; init; }
    /// <summary>Daily access limit for employee accounts.</summary>
    public int EmployeeDailyAccesses { get; init; }
    public int StopMilliseconds { get; init; }
    public bool IsZkAccessScreen { get; init; }
    public bool OpenRelayExe { get; init; }
    public bool TestPassButtons { get; init; }
    public bool IsExit { get; init; }

    /// <summary>Days before expiry at which the "membership expires" warning begins.</summary>
    public int WarningDaysBefore { get; init; }
    /// <summary>Days remaining at which the expiry text turns from yellow to red.</summary>
    public int RedDaysBefore { get; init; } = DefaultRedDaysBefore;

    public bool ValidateClassSchedules { get; init; }
    public bool ValidateSignedWaiver { get; init; }
    public bool IsMainFingerprintStation { get; init; }
    public int ReaderId { get; init; } = 0;
    public bool SkipRestrictedSchedule { get; init; }
    public bool SkipPhotos { get; init; }
    /// <summary>
    /// FromIni takes the local RutaFotos, then the server file's RutaFotos, then ServerPath plus
    /// Fotos, and always stores the result ending in a separator.
    /// </summary>
    public string PhotosPath { get; init; } = "";

    public int BranchId { get; init; }
    public int DailyAccesses { get; init; }
    /// <summary>
    /// Mode number read from the server file; the only value given a meaning here is 2, through
    /// IsSqlServerFingerprints.
    /// </summary>
    public int FingerprintDbMode { get; init; }
    public string DatabasePath { get; init; } = "";
    public string OleDbProvider { get; init; } = "Microsoft.Jet.OLEDB.4.0";

    public string SqlServer { get; init; } = "";
    public string SqlDatabase { get; init; } = "";
    public string SqlUser { get; init; } = "";
    public string SqlPassword { get; init; } = "";
    public bool SqlIntegratedSecurity { get; init; }
    /// <summary>
    /// Both default to true here and in FromIni, so only an explicit 0 turns them off; a word such
    /// as false is non-numeric and leaves them true.
    /// </summary>
    public bool SqlEncrypt { get; init; } = true;
    public bool SqlTrustServerCertificate { get; init; } = true;

    public bool WhatsAppEnabled { get; init; }
    public string TwilioAccountSid { get; init; } = "";
    public string TwilioAuthToken { get; init; } = "";
    public string TwilioUrl { get; init; } = "";
    public string WhatsAppFrom { get; init; } = "";
    public string CountryCode { get; init; } = "";
    public string WhatsAppContentSid { get; init; } = "";
    public string PartnerName { get; init; } = "";

    public bool EmailEnabled { get; init; }
    public string EmailWebServiceUrl { get; init; } = "";
    public string EmailBody { get; init; } = "";
    public string EmailSession { get; init; } = "";
    public string EmailSubject { get; init; } = "";
    public string EmailTo { get; init; } = "";

    public bool SimulateReader { get; init; }
    /// <summary>
    /// FromIni falls back to 120 when the key is missing and raises anything lower to 15, so a
    /// configured 5 becomes 15.
    /// </summary>
    public int TemplateReloadSeconds { get; init; } = 120;
    /// <summary>Minutes between automatic restarts of the SDK. 0 disables the restart.</summary>
    public int ReaderRestartMinutes { get; init; } = DefaultReaderRestartMinutes;
    public bool DryRun { get; init; }
    public FingerprintSdk ReaderSdk { get; init; } = FingerprintSdk.Auto;
    public int FarDenominator { get; init; } = DefaultFarDenominator; // 1 false acceptance per 100 000 lookups
    /// <summary>
    /// True only when HUELLA/FormatoPlantilla equals ANSI, ignoring case.
    /// </summary>
    public bool StoreAnsiTemplates { get; init; }

    public string LogoPath { get; init; } = "";
    /// <summary>
    /// Screen index; FromIni raises negative values to 0.
    /// </summary>
    public int Monitor { get; init; }
    public string GymName { get; init; } = "";
    public string TermsText { get; init; } = "Está sujeto a los términos y condiciones del gimnasio, consulta nuestro aviso de privacidad";
    public string AccentColor { get; init; } = "#1E90D8";
    public bool SoundEnabled { get; init; } = true;
    public bool RenewalVoice { get; init; } = true;
    public string VoiceName { get; init; } = "";
    /// <summary>
    /// FromIni passes this through Numbers.Clamp with MinVoiceRate and MaxVoiceRate, and a missing
    /// key gives 0.
    /// </summary>
    public int VoiceRate { get; init; }

    /// <summary>Configurable pronunciations for celebratory phrases (key, value).</summary>
    public IReadOnlyDictionary<string, string> Pronunciations { get; init; } = new Dictionary<string, string>();

    /// <summary>Reduces everything to a near-static screen for old hardware: no camera, animation, carousel or ticker.</summary>
    public bool LightMode { get; init; }

    /// <summary>
    /// FromIni clamps this with bounds 1 and 6, so DefaultRecentCount is also the largest allowed
    /// value.
    /// </summary>
    public int RecentCount { get; init; } = DefaultRecentCount;
    /// <summary>
    /// FromIni bounds this between 0 and AccessOrchestrator.StreakWindowDays.
    /// </summary>
    public int StreakDays { get; init; } = 15;
    public bool CelebrateBirthdays { get; init; } = true;

    /// <summary>Days without an access that turn the screen into a welcome-back. 0 disables it.</summary>
    public int AbsenceDays { get; init; } = DefaultAbsenceDays;

    /// <summary>Visits this week that earn a congratulation on the first access of the day.</summary>
    public int WeeklyGoal { get; init; } = DefaultWeeklyGoal;

    /// <summary>Visit counts celebrated as milestones.</summary>
    public IReadOnlyList<int> Milestones { get; init; } = ParseMilestones(DefaultMilestonesText);

    /// <summary>Rotate a motivational phrase on everyday responses.</summary>
    public bool MotivationEnabled { get; init; } = true;

    /// <summary>Announce memberships expiring within the month (normal response; renewal screen always shows it).</summary>
    public bool SoftExpiryNotice { get; init; } = true;

    /// <summary>Show the carousel of images while idle.</summary>
    public bool CarouselEnabled { get; init; } = true;

    /// <summary>Seconds each carousel image stays up.</summary>
    public int CarouselSeconds { get; init; } = DefaultCarouselSeconds;

    /// <summary>Show the carousel image on the renewal response as well.</summary>
    public bool RenewalPromoEnabled { get; init; } = true;

    /// <summary>Folder with the images for the idle screen and the renewal promotion.</summary>
    public string ImagesPath { get; init; } = "";

    /// <summary>
    /// True when the absence, milestone or motivation features are active; WeeklyGoal is not
    /// checked, so a weekly goal alone leaves this false.
    /// </summary>
    public bool UsesEngagement => AbsenceDays > 0 || Milestones.Count > 0 || MotivationEnabled;

    /// <summary>
    /// Creates a new options object on each read from the current absence, weekly-goal and
    /// milestone values.
    /// </summary>
    public EngagementOptions Engagement => new(AbsenceDays, WeeklyGoal, Milestones);

    /// <summary>
    /// True only for FingerprintDbMode 2, which comes from the server key EsHuellaMySQL.
    /// </summary>
    public bool IsSqlServerFingerprints => FingerprintDbMode == 2;
    /// <summary>
    /// A reader is used only when neither NoFingerprint nor IsZkAccessScreen is set.
    /// </summary>
    public bool UsesFingerprintReader => !NoFingerprint && !IsZkAccessScreen;

    public const int DefaultRecentCount = 6;

    public const int RejectionDisplayMilliseconds = 3000;
    public const int ShortDisplayMilliseconds = 1000;
    /// <summary>
    /// Subfolder of AppDirectory used for ImagesPath when PANTALLA/RutaImagenes is blank.
    /// </summary>
    public const string ImagesFolderName = "imagenes";

    public const int DefaultRedDaysBefore = 2;

    public const int DefaultAbsenceDays = 10;
    public const int DefaultWeeklyGoal = 4;
    public const int DefaultCarouselSeconds = 8;
    /// <summary>
    /// Parsed by ParseMilestones into 10, 25, 50 and 100, both for the Milestones initializer and
    /// as the Logros fallback in FromIni.
    /// </summary>
    public const string DefaultMilestonesText = "10,25,50,100";

    /// <summary>
    /// Bounds FromIni applies to VoiceRate.
    /// </summary>
    public const int MinVoiceRate = -10;
    public const int MaxVoiceRate = 10;

    /// <summary>
    /// The fingerprint prompt shows when a reader is used, and the ZK prompt shows on a ZK access
    /// screen. Every other case gets the card prompt, which means NoFingerprint set without a ZK
    /// screen.
    /// </summary>
    public string IdlePrompt => UsesFingerprintReader
        ? "COLOCA TU HUELLA"
        : (IsZkAccessScreen ? "PASA POR EL LECTOR" : "PASA TU TARJETA");

    /// <summary>
    /// cfgLocal.ini must be read first because its RutaServidor value decides where cfgServidor.ini
    /// lives. A missing file yields an empty INI, so every setting from it falls back to its
    /// default. ServerPath is normalized before Path.Combine so the same directory string is stored
    /// and used.
    /// </summary>
    public static AccessSettings Load(string appDirectory)
    {
        var local = IniFile.Load(Path.Combine(appDirectory, "cfgLocal.ini"));
        var serverPath = NormalizeDirectory(local.GetString("SERVIDOR", "RutaServidor", appDirectory));
        var server = IniFile.Load(Path.Combine(serverPath, "cfgServidor.ini"));
        return FromIni(local, server, appDirectory, serverPath);
    }

    /// <summary>
    /// Maps already loaded INI data without touching disk, so tests can pass IniFile.Parse results.
    /// Sections SERVIDOR, TWILIO, CORREO, HUELLA and PANTALLA come from the local file, except the
    /// branch, database and HUELLASQLSERVER keys, which come from the server file.
    /// </summary>
    public static AccessSettings FromIni(IniFile local, IniFile server, string appDirectory, string serverPath)
    {
        // These three read with fallback 0 so that a missing key and an explicit 0 are both
        // replaced below: 30 days, 2000 ms and port 1.
        var templateDays = local.GetInt("SERVIDOR", "DiasHuella", 0);
        var clearMilliseconds = local.GetInt("SERVIDOR", "TiempoLimpiar", 0);
        var doorPort = local.GetInt("SERVIDOR", "PuertoPuerta", 0);
        // Photos folder precedence: local RutaFotos, then the server file's RutaFotos, then a
        // Fotos folder under the server path.
        var photosPath = local.GetString("SERVIDOR", "RutaFotos", "");
        if (photosPath.Length == 0)
        {
            photosPath = server.GetString("SERVIDOR", "RutaFotos", "");
        }
        if (photosPath.Length == 0)
        {
            photosPath = Path.Combine(serverPath, "Fotos");
        }

        return new AccessSettings
        {
            AppDirectory = appDirectory,
            LocalIniPath = local.Path,
            ServerIniPath = server.Path,
            ServerPath = serverPath,
            ExternalRelayProgram = local.GetBool("SERVIDOR", "ProgramaReleExterno"),
            NoFingerprint = local.GetBool("SERVIDOR", "SinHuella"),
            IsArduino = local.GetBool("SERVIDOR", "EsArduino"),
            FastValidation = local.GetBool("SERVIDOR", "ValidaFast"),
            SkipDebtValidation = local.GetBool("SERVIDOR", "NoValidaAdeudos"),
            RepeatAccessMinutes = local.GetInt("SERVIDOR", "MinutosRepetirAcceso"),
            RepeatAccessMinutesEmployee = local.GetInt("SERVIDOR", "MinutosRepetirAccesoEmpleado"),
            MemberWithCard = local.GetBool("SERVIDOR", "SocioConTarjeta"),
            BlockToday = local.GetBool("SERVIDOR", "BloqueoHoy"),
            TriplePass = local.GetBool("SERVIDOR", "TriplePasar"),
            SkipSavingVisits = local.GetBool("SERVIDOR", "SinGuardarVisitas"),
            FingerprintRegistration = local.GetBool("SERVIDOR", "RegistroHuella"),
            TemplateDays = templateDays == 0 ? DefaultTemplateDays : templateDays,
            OrderByHour = local.GetBool("SERVIDOR", "OrdenarPorHora"),
            HideRecentMembers = local.GetBool("SERVIDOR", "NoVerSociosAnteriores"),
            HighPriority = local.GetBool("SERVIDOR", "PrioridadAlta"),
            ShowEnrollButton = local.GetBool("SERVIDOR", "RegistrarHuella"),
            AllowMinimize = local.GetBool("SERVIDOR", "HuellaMinimizar"),
            RelayType = local.GetInt("SERVIDOR", "TipoRele"),
            EmployeeDailyAccesses = local.GetInt("SERVIDOR", "CantidadAccesosEmpleado"),
            StopMilliseconds = local.GetInt("SERVIDOR", "TiempoStop"),
            ClearMilliseconds = clearMilliseconds == 0 ? DefaultClearMilliseconds : clearMilliseconds,
            IsZkAccessScreen = local.GetBool("SERVIDOR", "EsPantallaAccesoZK"),
            DoorComPort = doorPort == 0 ? 1 : doorPort,
            OpenRelayExe = local.GetBool("SERVIDOR", "OpenReleExe"),
            TestPassButtons = local.GetBool("SERVIDOR", "PruebaPaso"),
            IsExit = local.GetBool("SERVIDOR", "EsSalida"),
            WarningDaysBefore = local.GetInt("SERVIDOR", "DiasAvisoAntes"),
            RedDaysBefore = local.GetInt("SERVIDOR", "DiasAntesRojo", DefaultRedDaysBefore),
            ValidateClassSchedules = local.GetBool("SERVIDOR", "ValidarHorariosClases"),
            ValidateSignedWaiver = local.GetBool("SERVIDOR", "ValidarResponsivaFirmada"),
            IsMainFingerprintStation = local.GetBool("SERVIDOR", "EsHuellaPrincipal"),
            ReaderId = local.GetInt("SERVIDOR", "IdLector"),
            SkipRestrictedSchedule = local.GetBool("SERVIDOR", "SinValidarHorarioRestringido"),
            SkipPhotos = local.GetBool("SERVIDOR", "SinLeerFotos"),
            PhotosPath = NormalizeDirectory(photosPath),

            BranchId = server.GetInt("SERVIDOR", "IDSUCURSAL"),
            DailyAccesses = server.GetInt("SERVIDOR", "CantidadAccesosDefault"),
            FingerprintDbMode = server.GetInt("SERVIDOR", "EsHuellaMySQL"),
            DatabasePath = server.GetString("SERVIDOR", "RutaBaseDatos"),
            OleDbProvider = server.GetString("SERVIDOR", "ProveedorOleDb", "Microsoft.Jet.OLEDB.4.0"),

            SqlServer = server.GetString("HUELLASQLSERVER", "Servidor"),
            SqlDatabase = server.GetString("HUELLASQLSERVER", "BaseDatos"),
            SqlUser = server.GetString("HUELLASQLSERVER", "Usuario"),
            SqlPassword = server.GetString("HUELLASQLSERVER", "Passwd"),
            SqlIntegratedSecurity = server.GetBool("HUELLASQLSERVER", "IntegratedSecurity"),
            SqlEncrypt = server.GetBool("HUELLASQLSERVER", "Encrypt", true),
            SqlTrustServerCertificate = server.GetBool("HUELLASQLSERVER", "TrustServerCertificate", true),

            WhatsAppEnabled = local.GetBool("TWILIO", "EnvioWhatsapp"),
            TwilioAccountSid = local.GetString("TWILIO", "AccountSID"),
            TwilioAuthToken = local.GetString("TWILIO", "AuthToken"),
            TwilioUrl = local.GetString("TWILIO", "UrlTwilio"),
            WhatsAppFrom = local.GetString("TWILIO", "FromWhatsapp"),
            CountryCode = local.GetString("TWILIO", "CountryCode"),
            WhatsAppContentSid = local.GetString("TWILIO", "ContenSIDVisita"),
            PartnerName = local.GetString("TWILIO", "PartnerName"),

            EmailEnabled = local.GetBool("CORREO", "EnvioCorreo"),
            EmailWebServiceUrl = local.GetString("CORREO", "DireccionWebServiceCorreo"),
            EmailBody = local.GetString("CORREO", "ContenidoCorreo"),
            EmailSession = local.GetString("CORREO", "SesionCorreo"),
            EmailSubject = local.GetString("CORREO", "AsuntoCorreo"),
            EmailTo = local.GetString("CORREO", "ToMail"),

            SimulateReader = local.GetBool("HUELLA", "Simulador"),
            TemplateReloadSeconds = Math.Max(15, local.GetInt("HUELLA", "SegundosRecargaHuellas", 120)),
            ReaderRestartMinutes = Numbers.Clamp(local.GetInt("HUELLA", "MinutosReinicioLector", DefaultReaderRestartMinutes), 0, 120),
            DryRun = local.GetBool("HUELLA", "ModoDemo"),
            ReaderSdk = ParseSdk(local.GetString("HUELLA", "SdkLector")),
            FarDenominator = Numbers.Clamp(local.GetInt("HUELLA", "UmbralFAR", DefaultFarDenominator), 1000, 10000000),
            StoreAnsiTemplates = string.Equals(local.GetString("HUELLA", "FormatoPlantilla"), "ANSI", StringComparison.OrdinalIgnoreCase),

            LogoPath = local.GetString("PANTALLA", "Logo"),
            Monitor = Math.Max(0, local.GetInt("PANTALLA", "Monitor")),
            GymName = local.GetString("PANTALLA", "Gimnasio"),
            TermsText = local.GetString("PANTALLA", "Mensaje", "Está sujeto a los términos y condiciones del gimnasio, consulta nuestro aviso de privacidad"),
            AccentColor = local.GetString("PANTALLA", "ColorAcento", "#1E90D8"),
            SoundEnabled = local.GetBool("PANTALLA", "Sonido", true),
            RenewalVoice = local.GetBool("PANTALLA", "VozRenovar", true),
            VoiceName = local.GetString("PANTALLA", "Voz"),
            VoiceRate = Numbers.Clamp(local.GetInt("PANTALLA", "VozVelocidad"), MinVoiceRate, MaxVoiceRate),
            Pronunciations = local.GetSection("PRONUNCIACION"),
            RecentCount = Numbers.Clamp(local.GetInt("PANTALLA", "UltimosAccesos", DefaultRecentCount), 1, 6),
            StreakDays = Numbers.Clamp(local.GetInt("PANTALLA", "DiasRacha", 15), 0, AccessOrchestrator.StreakWindowDays),
            CelebrateBirthdays = local.GetBool("PANTALLA", "FestejarCumpleanios", true),
            LightMode = local.GetBool("PANTALLA", "ModoLigero"),
            AbsenceDays = Numbers.Clamp(local.GetInt("PANTALLA", "DiasAusencia", DefaultAbsenceDays), 0, 365),
            WeeklyGoal = Numbers.Clamp(local.GetInt("PANTALLA", "MetaSemanal", DefaultWeeklyGoal), 0, 7),
            Milestones = ParseMilestones(local.GetString("PANTALLA", "Logros", DefaultMilestonesText)),
            MotivationEnabled = local.GetBool("PANTALLA", "FrasesMotivacion", true),
            SoftExpiryNotice = local.GetBool("PANTALLA", "AvisoVenceEsteMes", true),
            CarouselEnabled = local.GetBool("PANTALLA", "Carrusel", true),
            CarouselSeconds = Numbers.Clamp(local.GetInt("PANTALLA", "SegundosCarrusel", DefaultCarouselSeconds), 3, 120),
            RenewalPromoEnabled = local.GetBool("PANTALLA", "ImagenRenovar", true),
            ImagesPath = ImagesDirectory(local.GetString("PANTALLA", "RutaImagenes"), appDirectory),
        };
    }

    /// <summary>
    /// Splits on commas, semicolons or spaces, turns unparsable parts into 0, drops anything not
    /// positive and removes repeats while keeping first order. For example, "25, 10;x 25 -3" gives
    /// 25 then 10. Empty text gives an empty list, which leaves Milestones.Count at 0.
    /// </summary>
    private static IReadOnlyList<int> ParseMilestones(string text) => text
        .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
        .Select(part => int.TryParse(part, out var visits) ? visits : 0)
        .Where(visits => visits > 0)
        .Distinct()
        .ToArray();

    /// <summary>
    /// Blank or whitespace settings fall back to AppDirectory plus imagenes; either result is
    /// normalized with a trailing separator.
    /// </summary>
    private static string ImagesDirectory(string configured, string appDirectory)
        => NormalizeDirectory(configured.Trim().Length == 0
            ? Path.Combine(appDirectory, ImagesFolderName)
            : configured);

    /// <summary>
    /// Trims the path and appends a backslash unless it already ends with a backslash or a slash,
    /// so " D:\Gym" becomes "D:\Gym\". Null, empty or whitespace input is returned unchanged and
    /// untrimmed.
    /// </summary>
    private static string NormalizeDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var result = path.Trim();
        if (!result.EndsWith('\\') && !result.EndsWith('/'))
        {
            result += '\\';
        }

        return result;
    }

    /// <summary>
    /// Trims and lowercases before matching, so " OneTouch " maps to OneTouch and "SDK3" to UareU;
    /// anything else, including empty, yields Auto.
    /// </summary>
    private static FingerprintSdk ParseSdk(string value) => value.Trim().ToLowerInvariant() switch
    {
        "onetouch" or "1" => FingerprintSdk.OneTouch,
        "uareu" or "uareu3" or "sdk3" or "2" or "3" => FingerprintSdk.UareU,
        _ => FingerprintSdk.Auto,
    };
}

using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using BridaRia.App.Services;
using BridaRia.Core.Domain;
using BridaRia.Core.Engagement;
using BridaRia.Core.Media;
using BridaRia.Core.Voice;

namespace BridaRia.App.ViewModels;

// Los momentos destacados del resultado, solo presentacion: el valor lo decide el motor.
// Qué se destaca, en orden de prioridad:
//   1. cumpleaños
//   2. renovación próxima a vencer
//   3. regreso
//   4. racha semanal
//   5. hito de constancia
//   6. la gráfica de asistencia ("me esfuerzo viniendo")
// Tambien lleva, amarradas a ese momento, la promo al renovar y la frase motivacional
// junto a la gráfica.
public sealed partial class MainViewModel
{
    // La racha semanal se retiene menos que los demás momentos destacados.
    private const int HighlightMilliseconds = 4200;

    // Las promos son retratos de página entera: se decodifican a un ancho modesto para
    // no pintar megapíxeles en cada renovación.
    private const int PromoDecodeWidth = 720;

    // Carpeta de promociones de renovación. La llena otra app, asi que se reescanea a lo
    // más una vez por minuto. Se toca solo al procesar un acceso, nunca en el reloj.
    private ImageFolder? _promos;

    // Cuándo se leyó por última vez.
    private DateTime _promosReadAt;
    private static readonly TimeSpan PromoRefreshInterval = TimeSpan.FromMinutes(1);
    private bool _promoFailureLogged;

    [ObservableProperty]
    private AccessHighlight _highlight;

    [ObservableProperty]
    private bool _showComeback;

    [ObservableProperty]
    private bool _showMilestone;

    [ObservableProperty]
    private int _milestoneLevel;

    [ObservableProperty]
    private bool _showMotivation;

    [ObservableProperty]
    private int _chartGoal;

    [ObservableProperty]
    private bool _chartGrows;

    [ObservableProperty]
    private ImageSource? _promoImage;

    private void ShowHighlight(AccessResult result, AccessHighlight highlight)
    {
        Highlight = highlight;
        IsBirthday = highlight == AccessHighlight.Birthday;
        HasStreak = AccessHighlights.ShowsStreak(result);
        ShowRenewal(result, highlight);
        ShowEngagement(result, highlight);
        // Computed after ShowEngagement, which sets ShowMilestone. Read any earlier, it would
        // still hold the previous result's value.
        HasCelebration = IsBirthday || ShowMilestone || HasStreak;
        SoftNoticeText = result.ExpiresThisMonth
            ? EngagementTexts.ExpiresThisMonth(result.Member.ExpirationDate)
            : "";
    }

    private void ShowRenewal(AccessResult result, AccessHighlight highlight)
    {
        HasRenewal = highlight == AccessHighlight.Renewal;
        if (!HasRenewal)
        {
            IsUrgent = false;
            RenewalTitle = "";
            RenewalDetail = "";
            return;
        }

        if (result.PendingWaiver)
        {
            IsUrgent = true;
            RenewalTitle = "¡FIRMA TU RESPONSIVA!";
            RenewalDetail = "PASA A RECEPCIÓN A FIRMARLA";
            return;
        }

        // A pending waiver takes the branch above and is always urgent. Here urgency follows only
        // the tone.
        IsUrgent = result.Tone == AccessTone.Urgent;
        var daysLeft = result.DaysLeft;
        RenewalTitle = IsUrgent ? "¡RENUEVA HOY!" : "¡RENUEVA TU MEMBRESÍA!";
        // Days 0 and 1 get their own wording. With 5 days left it reads "TE QUEDAN 5 DÍAS".
        var countdown = daysLeft switch
        {
            0 => "HOY ES TU ÚLTIMO DÍA",
            1 => "MAÑANA ES TU ÚLTIMO DÍA",
            _ => $"TE QUEDAN {daysLeft} DÍAS",
        };
        RenewalDetail = countdown + "  •  PASA A RECEPCIÓN";
    }

    private void ShowEngagement(AccessResult result, AccessHighlight highlight)
    {
        var engagement = result.Engagement;
        var spoken = SpokenNames.WrittenFirstName(result.Member.Name);

        ShowComeback = highlight == AccessHighlight.Comeback;
        ShowMilestone = AccessHighlights.ShowsMilestone(result);
        MilestoneTitle = ShowMilestone ? EngagementTexts.MilestoneTitle(engagement.MilestoneLevel) : "";
        MilestoneDetail = ShowMilestone ? EngagementTexts.MilestoneDetail(spoken) : "";
        // The level is copied even when no milestone is shown.
        MilestoneLevel = engagement.MilestoneLevel;

        ShowMotivation = highlight == AccessHighlight.Motivation && _settings.MotivationEnabled;
        if (ShowMotivation)
        {
            MotivationPhrase = Phrases.Next(spoken);
            ChartCaption = EngagementTexts.ChartCaption(engagement);
            ChartWeeks = engagement.Weeks;
            ChartGoal = engagement.WeeklyGoal;
            ChartGrows = engagement.IsFirstVisitToday;
        }
        else
        {
            MotivationPhrase = "";
            ChartCaption = "";
        }
    }

    /// <summary>
    /// Zero adds no extra hold. Renewal and chart results stay only as long as the decision time or
    /// the minimum allows. Birthday, comeback and milestone share the celebration time, and streak
    /// gets the shorter one.
    /// </summary>
    private static int HighlightDisplayMilliseconds(AccessHighlight highlight) => highlight switch
    {
        AccessHighlight.Birthday
            or AccessHighlight.Comeback
            or AccessHighlight.Milestone => CelebrationMilliseconds,
        AccessHighlight.Streak => HighlightMilliseconds,
        _ => 0,
    };

    // Imagen del resultado: la foto del socio y, al renovar su membresía, una imagen de la
    // carpeta de promociones de renovación. Si esa carpeta no existe o está vacía la pantalla
    // se queda sin ella.
    private ResultImages LoadImages(AccessResult result)
        => new(_photos.Find(result.Member.Code), LoadPromo(result));

    private ImageSource? LoadPromo(AccessResult result)
    {
        // A promo is shown only with the renewal highlight, and not while a waiver is pending,
        // because then the renewal panel asks for a signature instead.
        if (!_settings.RenewalPromoEnabled
            || result.PendingWaiver
            || AccessHighlights.For(result) != AccessHighlight.Renewal)
        {
            return null;
        }

        try
        {
            // La caja se relee como está ahora y no trae una foto eliminada.
            var path = FreshPromos().NextRandom();
            return path is null ? null : ImageLoader.FromFile(path, PromoDecodeWidth);
        }
        catch (Exception ex)
        {
            if (!_promoFailureLogged)
            {
                // Un log por ciclo: esto se ejecuta en cada renovación.
                _promoFailureLogged = true;
                _log.Warn("No se pudo leer la promoción de renovación: " + ex.Message);
            }
            return null;
        }
    }

    private ImageFolder FreshPromos()
    {
        // LoadPromo runs on pool threads from both the member path and the ZK poll, so the cache
        // check and the refresh share one lock.
        lock (_promoGate)
        {
            var now = DateTime.UtcNow;
            // Within a minute of the last read, the cached folder is reused without touching the
            // disk.
            if (_promos is not null && now - _promosReadAt < PromoRefreshInterval)
            {
                return _promos;
            }

            _promosReadAt = now;
            // The first refresh starts from RenewalPromos and later ones from the last snapshot.
            var refreshed = (_promos ?? RenewalPromos).Refresh();
            if (_promos is null || refreshed.Count != _promos.Count)
            {
                // Solo se anota cuando cambió el número de imágenes.
                _log.Info($"Promoción al renovar: {refreshed.Count} imágenes en {refreshed.FolderPath}");
            }
            _promos = refreshed;
            // A successful read re-arms the warning, so a later failure is logged once more.
            _promoFailureLogged = false;
            return refreshed;
        }
    }
}

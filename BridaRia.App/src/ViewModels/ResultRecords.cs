using CommunityToolkit.Mvvm.ComponentModel;
using BridaRia.Core.Domain;
using Media = System.Windows.Media;

namespace BridaRia.App.ViewModels;

/// <summary>
/// Imágenes que acompañan un resultado de acceso: la fotografía del socio y la promoción;
/// cualquiera de las dos puede faltar.
/// </summary>
public sealed record ResultImages(Media.ImageSource? Photo, Media.ImageSource? Promo);

/// <summary>Un registro de la bitácora lateral, ya traducido a lo que se muestra en pantalla.</summary>
public sealed record RecentAccessItem(
    string Name,
    string Code,
    string Message,
    string Time,
    bool IsGranted,
    AccessTone Tone,
    Media.Brush ToneBrush,
    Media.ImageSource? Photo,
    string Initials,
    bool HasStreak,
    bool HasHeart,
    string TagText,
    string TagIcon)
{
    /// <summary>
    /// An empty TagText means the row shows no tag; callers pass an empty string rather than null,
    /// since reading Length on a null TagText would throw.
    /// </summary>
    public bool HasTag => TagText.Length > 0;

    /// <summary>
    /// Traduce un resultado de acceso a la fila de la bitácora, con su color, su foto y su etiqueta.
    /// </summary>
    public static RecentAccessItem From(AccessResult result, Media.Brush toneBrush, Media.ImageSource? photo, string tagText, string tagIcon) =>
        new(result.Member.Name,
            result.Member.Code,
            result.Message,
            result.Timestamp.ToString("HH:mm"),
            result.IsGranted,
            result.Tone,
            toneBrush,
            photo,
            result.Member.Initials,
            Core.Engagement.AccessHighlights.ShowsStreak(result),
            result.Tone == AccessTone.Comeback,
            tagText,
            tagIcon);
}

using System.IO;
using System.Windows.Media;
using BridaRia.Core.Config;

namespace BridaRia.App.Services;

/// <summary>
/// Finds the member photo (by code) and the logo shown next to the access result. Images are
/// decoded to a reduced width to stay light on CPU and memory.
/// 
/// The photo is always best-effort: a missing photo must never block clocking, so no path
/// here ever throws just because an image is absent. The logo, unlike the photo, always draws.
/// </summary>
public sealed class PhotoLocator
{
    private const int PhotoDecodeWidth = 640;
    private const int LogoDecodeWidth = 900;
    private const string FallbackLogo = "Assets/logo-ixveren.png";

    /// <summary>
    /// Order matters: the first extension whose file decodes wins, so a code with both a .jpg and a
    /// .png shows the .jpg.
    /// </summary>
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp"];

    private readonly AccessSettings _settings;
    private readonly Func<string?> _webLogo;

    public PhotoLocator(AccessSettings settings, Func<string?>? webLogo = null)
    {
        _settings = settings;
        // A missing web logo source becomes one that yields null, so FindLogo can call it without
        // a null check.
        _webLogo = webLogo ?? (static () => null);
    }

    /// <summary>
    /// The member photo, or <c>null</c> to show the access over the logo. Null is deliberate
    /// and common: photos may be skipped by configuration, the photo path may be empty, the
    /// code may not be a bare file name, or the file may be missing or corrupt.
    /// </summary>
    public ImageSource? Find(string memberCode)
    {
        if (_settings.SkipPhotos || string.IsNullOrWhiteSpace(memberCode) || string.IsNullOrWhiteSpace(_settings.PhotosPath))
        {
            return null;
        }

        // Only a bare file name is allowed, so no code can point outside the photo folder.
        if (memberCode != Path.GetFileName(memberCode)
            || memberCode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        foreach (var extension in Extensions)
        {
            // A null result moves on to the next extension; code 1234 tries 1234.jpg, 1234.jpeg,
            // 1234.png, then 1234.bmp.
            if (ImageLoader.FromFile(Path.Combine(_settings.PhotosPath, memberCode + extension), PhotoDecodeWidth) is { } photo)
            {
                return photo;
            }
        }

        return null;
    }

    /// <summary>
    /// The company logo shown next to the result, falling back to the bundled logo if no
    /// path is available or no file can be decoded. The first that decodes wins, in this order:
    /// <list type="number">
    ///   <item><description>The web logo supplied by the caller.</description></item>
    ///   <item><description>The configured <c>LogoPath</c>.</description></item>
    ///   <item><description>The server path + <c>logoblanco.jpg</c>, then
    ///   <c>logo.png</c>/<c>logo.jpg</c>.</description></item>
    /// </list>
    /// Skipping photos does not apply here.
    /// </summary>
    public ImageSource? FindLogo()
    {
        var candidates = new List<string>();

        // The web logo is asked for on every call, so a new one shows at the next result without
        // rebuilding the locator.
        if (_webLogo() is { Length: > 0 } webLogo)
        {
            candidates.Add(webLogo);
        }

        if (_settings.LogoPath.Length > 0)
        {
            candidates.Add(_settings.LogoPath);
        }

        // Empty paths are skipped, because Path.Combine with an empty first part gives a bare file
        // name resolved against the working directory.
        if (_settings.ServerPath.Length > 0)
        {
            candidates.Add(Path.Combine(_settings.ServerPath, "logoblanco.jpg"));
            candidates.Add(Path.Combine(_settings.ServerPath, "logo.png"));
            candidates.Add(Path.Combine(_settings.ServerPath, "logo.jpg"));
        }

        foreach (var path in candidates)
        {
            if (ImageLoader.FromFile(path, LogoDecodeWidth) is { } image)
            {
                return image;
            }
        }

        // Reached when no candidate decodes, including when all three sources are empty.
        return ImageLoader.FromResource(FallbackLogo);
    }
}

using System.IO;
using System.Windows.Media.Imaging;

namespace BridaRia.App.Services;

/// <summary>
/// Decodes images for the screen. The results are frozen, so they can be made on pool threads and
/// shown on the UI thread. A missing or undecodable image gives null, and the caller moves on.
/// </summary>
public static class ImageLoader
{
    public static BitmapSource? FromFile(string path, int decodeWidth)
    {
        try
        {
            return File.Exists(path) ? Decode(new MemoryStream(File.ReadAllBytes(path)), decodeWidth) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static BitmapSource? FromBytes(byte[] bytes, int decodeWidth = 0) => Decode(new MemoryStream(bytes), decodeWidth);

    /// <summary>An image packed in the App at <paramref name="path"/>.</summary>
    public static BitmapSource? FromResource(string path)
    {
        try
        {
            var image = new BitmapImage(new Uri("pack://application:,,,/" + path, UriKind.Absolute));
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
            return null;
        }
    }

    private static BitmapSource? Decode(MemoryStream stream, int decodeWidth)
    {
        using (stream)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decodeWidth;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException or IOException)
            {
                return null;
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;

namespace BridaRia.Core.Media;

/// <summary>
/// Lee las fotos de una carpeta para mostrárselas a los socios junto a los videos; son opcionales:
/// si la carpeta no existe o está vacía, no hay fotos que mostrar. <see cref="Refresh"/> vuelve a
/// leer la carpeta sin reiniciar el programa.
/// </summary>
public sealed class ImageFolder
{
    private const int Series = 0; // la serie junta variantes que no deben repetirse seguidas

    /// <summary>
    /// Kept so Refresh can build the reloaded folder with the same pick source.
    /// </summary>
    private readonly Func<int, int>? _pick;
    private readonly Sounds.VariantPicker<int> _picker;
    private int _next;
    private readonly object _gate = new();

    private ImageFolder(string folderPath, System.Collections.Generic.IReadOnlyList<string> files, Func<int, int>? pick)
    {
        FolderPath = folderPath;
        Files = files;
        _pick = pick;
        _picker = new Sounds.VariantPicker<int>(pick);
    }

    public string FolderPath { get; }

    public System.Collections.Generic.IReadOnlyList<string> Files { get; }

    public int Count => Files.Count;

    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp"];

    public static readonly ImageFolder Empty = new("", Array.Empty<string>(), null);

    /// <summary>Carpeta configurada que todavía no se ha leído: aún no hay fotos, pero se recuerda la ruta para <see cref="Refresh"/>.</summary>
    public static ImageFolder Unread(string directory, Func<int, int>? pick = null) =>
        new(directory, Array.Empty<string>(), pick);

    /// <param name="pick">Se le pasa al elegidor de variantes que usa <see cref="NextRandom"/>.</param>
    public static ImageFolder Load(string directory, Func<int, int>? pick = null)
    {
        // An empty or missing folder gives zero photos but keeps the path, so a later Refresh can
        // find photos once the folder exists.
        if (directory.Length == 0 || !Directory.Exists(directory))
        {
            return new ImageFolder(directory, Array.Empty<string>(), pick);
        }

        // Only files directly in the folder count. Sorting by name, ignoring case, keeps
        // NextInOrder's order stable across reads.
        var files = Directory.GetFiles(directory)
            .Where(IsPicture)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ImageFolder(directory, files, pick);
    }

    /// <summary>Vuelve a leer la carpeta del disco. Se conservan la carpeta y la elección de variante.</summary>
    public ImageFolder Refresh() => Load(FolderPath, _pick);

    /// <summary>Foto que le toca mostrar: en orden alfabético, rotando. Null si no hay ninguna.</summary>
    public string? NextInOrder()
    {
        if (Count == 0)
        {
            return null;
        }

        // The lock keeps concurrent callers from reading the same index and skipping a photo.
        lock (_gate)
        {
            // The rotation wraps; with 3 files it returns 0, 1, 2, 0, and so on. Refresh returns a
            // new instance, so the rotation restarts at the first file.
            var path = Files[_next % Count];
            _next = (_next + 1) % Count;
            return path;
        }
    }

    /// <summary>Foto al azar. Null si no hay ninguna.</summary>
    public string? NextRandom()
    {
        if (Count == 0)
        {
            return null;
        }

        lock (_gate)
        {
            // The picker belongs to this instance, so a refreshed folder starts with a new picker.
            return Files[_picker.Next(Series, Count)];
        }
    }

    /// <summary>
    /// The extension is compared ignoring case, so ".JPG" counts, while ".gif" does not.
    /// </summary>
    private static bool IsPicture(string path) =>
        Extensions.Any(known => Path.GetExtension(path).Equals(known, StringComparison.OrdinalIgnoreCase));
}

using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BridaRia.App.Services;
using BridaRia.Core.Logging;
using BridaRia.Core.Media;

namespace BridaRia.App.Views;

/// <summary>
/// Muestra en bucle una carpeta de imágenes, con fundido entre una y otra y
/// un leve acercamiento. La decodificación va en tareas de fondo.
/// </summary>
public partial class CarouselControl
{
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(900);
    private const int DecodeWidth = 1100;
    /// <summary>La capa llega a 1,05 para no dejar esquinas vacías.</summary>
    private const double DriftScale = 1.05;

    // Dos capas; la que queda arriba muestra la imagen nueva y se desvanece
    // encima de la vieja.
    private Border? _front;
    private Shown? _shown;
    private readonly DispatcherTimer _timer = new();
    private ImageFolder _folder = ImageFolder.Empty;
    private ILog _log = NullLog.Instance;
    private bool _animated;
    private bool _started;
    private bool _paused;
    private bool _busy;
    private bool _failureLogged;
    // Lo que en algún momento no se pudo leer no repite cada intervalo su
    // Warn en el log.
    private readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);
    // Lo que se lleva mostrado de la lista vigente, para que todas las
    // entradas salgan antes de repetir.
    private int _shownInLap;
    private int _loggedCount = -1;

    public CarouselControl()
    {
        InitializeComponent();
        // Ticks fire on the UI thread; AdvanceAsync skips a tick that arrives while the previous
        // load is still decoding.
        _timer.Tick += async (_, _) => await AdvanceAsync();
        SizeChanged += (_, _) => FitFront();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>Hay una imagen decodificada a la vista.</summary>
    public bool HasImage => _shown is not null;

    public event Action? HasImageChanged;

    /// <summary>Carga la primera imagen y arranca el carrusel.</summary>
    public async Task StartAsync(ImageFolder folder, TimeSpan interval, bool animated, ILog log)
    {
        _folder = folder;
        _animated = animated;
        _log = log;
        _timer.Interval = interval;

        _started = true;
        await AdvanceAsync();
        // If Pause ran while the first image was loading, the timer stays stopped until Resume.
        if (!_paused)
        {
            _timer.Start();
        }
    }

    public void Pause()
    {
        _paused = true;
        _timer.Stop();
    }

    public void Resume()
    {
        _paused = false;
        // Resume before StartAsync only clears the flag; StartAsync starts the timer later.
        if (_started)
        {
            _timer.Start();
        }
    }

    private async Task AdvanceAsync()
    {
        // Overlapping calls are dropped rather than queued, so at most one decode runs at a time.
        if (_busy)
        {
            return;
        }
        _busy = true;

        try
        {
            var hadImage = HasImage;

            var shown = await LoadNextAsync();
            if (shown is null)
            {
                Clear();
            }
            else if (!ReferenceEquals(shown, _shown))
            {
                Present(shown);
            }
            // Clearing the flag after a success means the next run of failures logs one warning
            // again.
            _failureLogged = false;

            if (hadImage != HasImage)
            {
                // Raised only when the carousel goes from empty to showing or back, not on every
                // change of image.
                HasImageChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            if (!_failureLogged)
            {
                _failureLogged = true;
                _log.Warn($"El carrusel no pudo leer sus imágenes: {ex.Message}");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Próxima imagen legible en el orden fijo, o null si no hay nada que
    /// mostrar. Si el archivo cambió de fecha se redecodifica; si sigue igual
    /// se reusa la que ya está en pantalla.
    /// </summary>
    private async Task<Shown?> LoadNextAsync()
    {
        // A lap ends once every entry has had a turn. With an empty folder, 0 >= 0 holds, so each
        // tick refreshes and picks up newly added files.
        if (_shownInLap >= _folder.Count)
        {
            _shownInLap = 0;
            _folder = await Task.Run(_folder.Refresh);
            LogCount();
        }

        // At most Count attempts, so a folder of only unreadable files ends with null instead of
        // looping. Unreadable entries still count toward the lap.
        for (var attempt = 0; attempt < _folder.Count; attempt++)
        {
            _shownInLap++;
            var path = _folder.NextInOrder();
            if (path is null)
            {
                break;
            }

            // Copied to a local before the background task so it reads a fixed value.
            var current = _shown;
            var shown = await Task.Run(() => Load(path, current));
            if (shown is not null)
            {
                _unreadable.Remove(path);
                return shown;
            }

            if (_unreadable.Add(path))
            {
                _log.Warn($"Imagen del carrusel ilegible, se omite: {path}");
            }
        }
        return null;
    }

    /// <returns>Lo nuevo, o <paramref name="current"/> si el archivo no cambió.</returns>
    private static Shown? Load(string path, Shown? current)
    {
        var stamp = LastWrite(path);
        if (current is not null && stamp == current.Stamp &&
            string.Equals(path, current.Path, StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }
        var decoded = ImageLoader.FromFile(path, DecodeWidth);
        return decoded is null ? null : new Shown(path, stamp, decoded);
    }

    private static DateTime LastWrite(string path)
    {
        try
        {
            return System.IO.File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            // An unreadable timestamp becomes MinValue and still matches a previous MinValue for
            // the same path.
            return DateTime.MinValue;
        }
    }

    private void LogCount()
    {
        // _loggedCount starts at -1, so the first refresh always logs, even with 0 images.
        if (_folder.Count == _loggedCount)
        {
            return;
        }
        _loggedCount = _folder.Count;
        _log.Info($"Carrusel de espera: {_folder.Count} imágenes en {_folder.FolderPath}");
    }

    private void Present(Shown next)
    {
        // With no front layer yet, LayerA takes the first image.
        var incoming = _front == LayerA ? LayerB : LayerA;
        var outgoing = _front;
        (incoming == LayerA ? BrushA : BrushB).ImageSource = next.Image;
        _shown = next;
        _front = incoming;
        Fit(incoming, next.Image);

        if (!_animated)
        {
            incoming.Opacity = 1;
            if (outgoing is not null)
            {
                outgoing.Opacity = 0;
            }
            return;
        }

        incoming.BeginAnimation(OpacityProperty, new DoubleAnimation(1, Fade));
        outgoing?.BeginAnimation(OpacityProperty, new DoubleAnimation(0, Fade));

        // El acercamiento dura lo que la imagen está a la vista, fundidos incluidos.
        var drift = new DoubleAnimation(1, DriftScale, _timer.Interval + Fade)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        // Example: an 8 s interval gives an 8.9 s zoom from 1 to 1.05, ending after the next
        // fade-in.
        incoming.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, drift);
        incoming.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, drift);
    }

    private void Clear()
    {
        foreach (var layer in new[] { LayerA, LayerB })
        {
            // Removing the animation lets the local 0 take effect; a held animation value would
            // otherwise override it.
            layer.BeginAnimation(OpacityProperty, null);
            layer.Opacity = 0;
        }
        BrushA.ImageSource = null;
        BrushB.ImageSource = null;
        _front = null;
        _shown = null;
    }

    private void FitFront()
    {
        if (_front is not null && _shown is not null)
        {
            Fit(_front, _shown.Image);
        }
    }

    /// <summary>
    /// Ajusta la capa a la proporción de la imagen dentro de la caja, dejando
    /// lugar para que el acercamiento no la saque de ella.
    /// </summary>
    private void Fit(Border layer, BitmapSource image)
    {
        // Example: a 1050x700 box leaves 1000x666.7; a 2000x1000 image scales by 0.5 to 1000x500,
        // and 1050x525 at full zoom still fits.
        var room = new System.Windows.Size(Box.ActualWidth / DriftScale, Box.ActualHeight / DriftScale);
        // Before layout the box is 0 wide, so nothing is sized; SizeChanged refits the front layer
        // later.
        if (room.Width < 1 || room.Height < 1 || image.PixelWidth < 1 || image.PixelHeight < 1)
        {
            return;
        }
        var scale = Math.Min(room.Width / image.PixelWidth, room.Height / image.PixelHeight);
        layer.Width = image.PixelWidth * scale;
        layer.Height = image.PixelHeight * scale;
    }

    private sealed record Shown(string Path, DateTime Stamp, BitmapSource Image);
}

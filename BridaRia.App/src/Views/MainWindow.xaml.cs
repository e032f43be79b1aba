/*
 * Beyond the keys, it ties the result events to the screen: a shown result pauses the image
 * carousel and, when motivation is on, draws the weekly bars, and a cleared result resumes the
 * carousel. Light mode strips effects at load and never starts the carousel. The monitor and the
 * accent colour are read from the settings once, in the constructor.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BridaRia.App.Services;
using BridaRia.App.ViewModels;
using BridaRia.Core.Config;
using BridaRia.Core.Logging;
using BridaRia.Core.Media;

namespace BridaRia.App.Views;

/// <summary>
/// La pantalla principal, a pantalla completa en el monitor configurado. Lo tecleado (o lo que
/// manda el lector de barras) va al view model; Enter lo envía y F7 reinicia el lector.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel viewModel, AccessSettings settings, ILog log)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        // Monitor is an index into the screen list: 1 with two screens picks the second one, while
        // 2 with two screens falls back to the primary screen.
        PlaceOnMonitor(settings.Monitor);
        SetAccent(settings.AccentColor, log);

        _vm.ResultShown += _ =>
        {
            // The weekly bars grow only when animations are also enabled.
            Carousel.Pause();
            if (_vm.ShowMotivation) WeekBars.Show(_vm.ChartWeeks, _vm.ChartGoal, _vm.ChartGrows && _vm.AnimationsEnabled);
        };
        _vm.ResultCleared += Carousel.Resume;

        Loaded += async (_, _) =>
        {
            // Light mode is checked once, when the window loads.
            if (_vm.IsLightMode) RenderQuality.StripEffects(this);
            if (settings.CarouselEnabled && !_vm.IsLightMode)
            {
                await Carousel.StartAsync(ImageFolder.Unread(settings.ImagesPath),
                    TimeSpan.FromSeconds(settings.CarouselSeconds), _vm.AnimationsEnabled, log);
            }
        };
        TextInput += (_, e) => _vm.AppendTyped(e.Text);
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Handled stops the Enter from also reaching the focused control.
                e.Handled = true;
                await _vm.SubmitTypedAsync();
            }
            else if (e.Key == Key.F7)
            {
                e.Handled = true;
                _vm.ResetReaderCommand.Execute(null);
            }
        };
    }

    /// <summary>Ocupa toda la pantalla número <paramref name="monitor"/>, o la principal si no existe.</summary>
    private void PlaceOnMonitor(int monitor)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var bounds = (monitor < screens.Length ? screens[monitor] : System.Windows.Forms.Screen.PrimaryScreen!).Bounds;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        // Maximizing waits for Loaded, after the bounds have placed the window on the chosen
        // screen, so it maximizes on that screen.
        Loaded += (_, _) => WindowState = WindowState.Maximized;
    }

    private void SetAccent(string color, ILog log)
    {
        try
        {
            // An unreadable colour leaves the resource unchanged and only logs a warning.
            Resources["AccentBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        catch (FormatException)
        {
            log.Warn("ColorAcento no es un color válido: " + color);
        }
    }
}

/*
 * Starts and stops the Burn storyboard from the control's resources as IsAnimated changes and as
 * the control loads or unloads; _burning records whether it runs, so Begin is not repeated and
 * Stop only follows a Begin.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BridaRia.App.Views;

/// <summary>
/// Llama animada. Se activa con <c>IsAnimated</c>; quieta, queda en su sitio.
/// </summary>
public partial class FlameControl : UserControl
{
    /// <summary>
    /// Defaults to true, so a flame with no setting burns once loaded.
    /// </summary>
    public static readonly DependencyProperty IsAnimatedProperty =
        DependencyProperty.Register(nameof(IsAnimated), typeof(bool),
            typeof(FlameControl), new PropertyMetadata(true, OnIsAnimatedChanged));

    private bool _burning;

    public FlameControl()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateBurn();
        Unloaded += (_, _) => StopBurn();
    }

    public bool IsAnimated
    {
        get => (bool)GetValue(IsAnimatedProperty);
        set => SetValue(IsAnimatedProperty, value);
    }

    private static void OnIsAnimatedChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e) => ((FlameControl)d).UpdateBurn();

    private Storyboard Burn => (Storyboard)Resources["Burn"];

    private void UpdateBurn()
    {
        // Changes made before loading wait for the Loaded handler, which calls this again.
        if (!IsLoaded)
        {
            return;
        }
        if (IsAnimated && !_burning)
        {
            _burning = true;
            // Begun as controllable on this control, which Stop(this) needs in order to halt it.
            Burn.Begin(this, true);
        }
        else if (!IsAnimated)
        {
            StopBurn();
        }
    }

    private void StopBurn()
    {
        if (!_burning)
        {
            return;
        }
        _burning = false;
        Burn.Stop(this);
    }
}

using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BridaRia.App.Services;

/// <summary>
/// A tray icon that lets the operator reach the manual registration, open the log folder,
/// or shut the application down.
/// </summary>
public sealed class TrayShell : IDisposable
{
    private const int BalloonMilliseconds = 4000;

    private readonly NotifyIcon _icon;
    private readonly string _logsDirectory;

    public TrayShell(string title, string logsDirectory, Action enrollManually, Action exit)
    {
        _logsDirectory = logsDirectory;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Registrar huella…", null, (_, _) => enrollManually());
        menu.Items.Add("Ver bitácora", null, (_, _) => OpenLogs());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => exit());

        // Text goes through Shorten: a 70-character title shows as its first 60 characters plus
        // "...", exactly 63.
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = Shorten(title),
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-click runs the same action as the first menu item, so enrolling needs no menu.
        _icon.DoubleClick += (_, _) => enrollManually();
    }

    /// <summary>Shows an informational balloon from the tray icon.</summary>
    public void Notify(string title, string text) =>
        _icon.ShowBalloonTip(BalloonMilliseconds, title, text, ToolTipIcon.Info);

    private void OpenLogs()
    {
        try
        {
            // Creating the folder first means the shell always has a folder to open, even before
            // anything has been logged.
            Directory.CreateDirectory(_logsDirectory);
            // UseShellExecute is required to open a folder path; without it the path would be
            // started as an executable and fail.
            Process.Start(new ProcessStartInfo(_logsDirectory) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Best effort: the logs folder being unavailable must not break the application.
        }
    }

    private static Icon LoadIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch (Exception)
        {
            return SystemIcons.Application;
        }
    }

    // Keeps the tray tooltip text to at most 63 characters.
    private static string Shorten(string text) => text.Length <= 63 ? text : text[..60] + "...";

    public void Dispose()
    {
        // Hiding before disposing keeps a stale icon from lingering in the tray.
        _icon.Visible = false;
        _icon.Dispose();
    }
}

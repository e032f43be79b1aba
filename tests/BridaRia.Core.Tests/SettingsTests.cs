/*
 * Checks both settings loaders against real files in temporary folders. AccessSettings.Load reads
 * cfgLocal.ini, follows its RutaServidor to the server's cfgServidor.ini, and fills in defaults
 * for keys neither file sets. WebSettings.Load reads the WEB section and normalises or rejects
 * what it finds.
 */
using BridaRia.Core.Config;
using BridaRia.Core.Web;

namespace BridaRia.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Load_ReadsTheLocalFileAndTheServerFileItPointsAt()
    {
        using var app = new TempFolder();
        using var server = new TempFolder();
        server.File("cfgServidor.ini", "[SERVIDOR]\nIDSUCURSAL=7\nRutaBaseDatos=C:\\gym\\datos.mdb\n");
        app.File("cfgLocal.ini", $"[SERVIDOR]\nRutaServidor={server.Path}/\nTipoRele=2\n[PANTALLA]\nUltimosAccesos=9\n");

        var settings = AccessSettings.Load(app.Path);

        Assert.Equal(2, settings.RelayType);
        Assert.Equal(7, settings.BranchId);
        Assert.Equal("C:\\gym\\datos.mdb", settings.DatabasePath);
        Assert.Equal(AccessSettings.DefaultClearMilliseconds, settings.ClearMilliseconds);
        // The file asks for 9 recent accesses and gets 6, so the value is capped.
        Assert.Equal(6, settings.RecentCount);
        // The photos folder is built from the server path, with a backslash added at the end.
        Assert.Equal(Path.Combine(server.Path + "/", "Fotos") + "\\", settings.PhotosPath);
    }

    [Fact]
    public void WebSettings_LoadsTheSectionAndRefusesAPlainHttpServerOffLoopback()
    {
        using var app = new TempFolder();
        app.File("cfgLocal.ini", "[WEB]\nServidor=http://127.0.0.1:5080/\nLector=L1\nToken=t\nSegundosSincronizacion=5\n");
        var web = WebSettings.Load(app.Path);
        Assert.True(web.Enabled);
        // The trailing slash is dropped, and a sync interval of 5 seconds is raised to 15.
        Assert.Equal("http://127.0.0.1:5080", web.ServerUrl);
        Assert.Equal(15, web.SyncSeconds);

        // Plain http is accepted only on loopback; any other host must use https.
        app.File("cfgLocal.ini", "[WEB]\nServidor=http://gym.example.com\nLector=L1\nToken=t\n");
        var refused = Assert.Throws<InvalidOperationException>(() => WebSettings.Load(app.Path));
        Assert.Contains("https", refused.Message);
    }
}

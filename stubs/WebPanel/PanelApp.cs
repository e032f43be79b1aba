// Stand-in for the gym's web panel, the mail web service and Twilio's messages API: the host and
// its endpoints. Listens on the loopback addresses given with --urls; an https address uses a
// certificate the stand-in makes for itself at start (Twilio is reached over https only).

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaRia.WebPanel;

public static class PanelApp
{
    /// <summary>Builds the stand-in over panel.json beside it, or over <paramref name="dataFile"/>.</summary>
    public static WebApplication Build(string[] args, string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var state = PanelState.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "panel.json"));
        builder.Services.AddSingleton(state);
        builder.Services.AddSingleton(certificate);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (PanelError error) { await Reply(context, error.Status, new JsonObject { ["ok"] = false, ["error"] = error.Message }); }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
            {
                await Reply(context, 400, new JsonObject { ["ok"] = false, ["error"] = error.Message });
            }
        });

        // The stations' API.
        app.MapPost("/api/huella/agente", async (HttpContext context) =>
            await Reply(context, 200, state.Handle(await Body(context))));

        // The photos the members' and employees' "foto" name.
        app.MapGet("/{**path}", (string path) =>
            state.Photo("/" + path) is { } bytes ? Results.File(bytes, "image/png") : Results.NotFound());

        // The staff's panel.
        app.MapPost("/panel/solicitudes", async (HttpContext context) =>
        {
            var body = await Body(context);
            var id = state.QueueRequest(body["id"]!.GetValue<long>(), body["esEmpleado"]?.GetValue<bool>() ?? false);
            await Reply(context, 200, new JsonObject { ["ok"] = true, ["idSolicitud"] = id });
        });
        app.MapPost("/panel/solicitudes/{id:long}/detener", (long id) =>
        {
            state.StopRequest(id);
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/panel/socios/{id:long}", async (long id, HttpContext context) =>
        {
            state.ChangeMember(id, await Body(context));
            await Reply(context, 200, new JsonObject { ["ok"] = true });
        });

        // The mail web service: the notice's session file, recipient, body and subject.
        app.MapPost("/correo", async (HttpContext context) =>
        {
            var mail = await Body(context);
            var missing = new[] { "ArchivoCfg", "ToMail", "Contenido", "asunto" }.Where(key => mail[key] is null).ToList();
            if (missing.Count > 0 || string.IsNullOrWhiteSpace(mail["ToMail"]!.GetValue<string>()))
                return Results.BadRequest(new { ok = false, error = "Faltan campos: " + string.Join(", ", missing.DefaultIfEmpty("ToMail")) });
            state.Received(state.Mails, $"Correo para {mail["ToMail"]}: {mail["asunto"]} / {mail["Contenido"]}");
            return Results.Ok(new { ok = true });
        });

        // Twilio's messages API: Basic credentials of the account, and the content template's fields.
        app.MapPost("/2010-04-01/Accounts/{sid}/Messages.json", async (string sid, HttpContext context) =>
        {
            // Only the account SID with its auth token is accepted in this stub; Twilio also takes
            // an API key SID and its secret as Basic credentials, which this stub answers with
            // 401.
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(state.Twilio.AccountSid + ":" + state.Twilio.AuthToken));
            if (!context.Request.IsHttps) return Results.BadRequest(new { message = "HTTPS required" });
            if (sid != state.Twilio.AccountSid || context.Request.Headers.Authorization != expected)
                return Results.Json(new { code = 20003, message = "Authenticate" }, statusCode: 401);
            var form = await context.Request.ReadFormAsync();
            // This stub needs ContentSid and ContentVariables and a To that starts with
            // whatsapp:+, unlike Twilio, which also takes a plain Body instead of a content
            // template and sends SMS to numbers without the whatsapp: prefix.
            var missing = new[] { "To", "From", "ContentSid", "ContentVariables" }.Where(key => string.IsNullOrEmpty(form[key])).ToList();
            if (missing.Count > 0 || !form["To"].ToString().StartsWith("whatsapp:+", StringComparison.Ordinal))
                return Results.BadRequest(new { code = 21211, message = "Invalid parameters: " + string.Join(", ", missing.DefaultIfEmpty("To")) });
            JsonDocument.Parse(form["ContentVariables"].ToString()).Dispose();
            state.Received(state.WhatsApps, $"WhatsApp {form["From"]} -> {form["To"]}: {form["ContentSid"]} {form["ContentVariables"]}");
            return Results.Json(new { sid = "SM" + Guid.NewGuid().ToString("N"), status = "queued" }, statusCode: 201);
        });

        return app;
    }

    private static async Task<JsonObject> Body(HttpContext context) =>
        (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? throw new PanelError(400, "Cuerpo vacío");

    private static Task Reply(HttpContext context, int status, JsonObject body)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(body);
    }

    /// <summary>A self-signed certificate for localhost and the loopback addresses.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }
}

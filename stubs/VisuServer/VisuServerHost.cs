// Stand-in for the visualisation web server and the profile (BYOD) server, for running and testing
// the client without the real server. This file: the start code (also used in-process by tests)
// and the endpoints, which answer exactly what the client's Server/HttpServerGateway.cs sends.

using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace VisuServer;

/// <summary>A started server: its address, its mutable data and the sessions made at login.</summary>
public sealed class RunningVisuServer : IAsyncDisposable
{
    internal RunningVisuServer(WebApplication app, VisuData data, string? dataFile)
    {
        App = app;
        Data = data;
        DataFile = dataFile;
    }

    public WebApplication App { get; }

    /// <summary>The data every answer is computed from; change it at run time (Active, Version, Answering, ...).</summary>
    public VisuData Data { get; }

    /// <summary>The file the data came from (null: the default file or the embedded copy).</summary>
    public string? DataFile { get; }

    /// <summary>Sessions by token. Clearing it makes the server forget every login.</summary>
    public ConcurrentDictionary<string, VisuSession> Sessions { get; } = new(StringComparer.Ordinal);

    /// <summary>The bound base address without a trailing slash, e.g. http://127.0.0.1:41234 (the real port when started on port 0).</summary>
    public string Url =>
        (App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
         ?? App.Urls.First()).TrimEnd('/');

    public Task StopAsync() => App.StopAsync();

    public async ValueTask DisposeAsync()
    {
        try { await App.StopAsync(); } catch (ObjectDisposedException) { }
        await App.DisposeAsync();
    }
}

public static class VisuServerHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    public const string DataFileEnvironmentVariable = "VISUSERVER_DATA";

    private const string LoginPage = "login.html";
    private const string VisuPage = "visu.html";
    private const string SessionCookie = "sesstok";

    private static readonly JsonSerializerOptions WriteOptions = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Starts the server in-process. url may use port 0; read the bound address from
    /// <see cref="RunningVisuServer.Url"/>. dataFile: null for the shipped visudata.json.
    /// </summary>
    public static Task<RunningVisuServer> StartAsync(string url = "http://127.0.0.1:0", string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        return StartAsync(builder, dataFile);
    }

    /// <summary>The command-line start: --urls (default http://127.0.0.1:5080), --data FILE or VISUSERVER_DATA.</summary>
    public static Task<RunningVisuServer> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var dataFile = builder.Configuration["data"];
        if (string.IsNullOrEmpty(dataFile))
            dataFile = Environment.GetEnvironmentVariable(DataFileEnvironmentVariable);
        return StartAsync(builder, string.IsNullOrEmpty(dataFile) ? null : dataFile);
    }

    private static async Task<RunningVisuServer> StartAsync(WebApplicationBuilder builder, string? dataFile)
    {
        // An https:// address is served with a self-signed certificate made at start, which the
        // client does not know, as a device's own certificate.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = SelfSignedCertificate()));
        var data = VisuData.Load(dataFile);
        var app = builder.Build();
        var server = new RunningVisuServer(app, data, dataFile);
        MapEndpoints(app, server);
        await app.StartAsync();
        return server;
    }

    private static void MapEndpoints(WebApplication app, RunningVisuServer server)
    {
        var data = server.Data;
        var stopping = app.Lifetime.ApplicationStopping;

        // Answering == false: hold every request until the client gives up, the server stops, or
        // answering is switched on again.
        app.Use(async (context, next) =>
        {
            if (!data.Answering)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
                try
                {
                    while (!data.Answering)
                        await Task.Delay(100, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    context.Abort();
                    return;
                }
            }

            await next(context);
        });

        // PingWebVisu: any answer counts; the body is not read.
        app.MapGet("/visuapi/state/active", () => Results.Json(data.Active, WriteOptions));

        // The server check of the profile page (ServerConfigurationViewModel): only the status code
        // is read, a success while the server is active.
        app.MapGet("/visuapi/state/isStarted", () =>
            data.Active ? Results.Json(true, WriteOptions) : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));

        // CheckHealthAsync: ServerState {Active, Version}; sesstok is optional.
        app.MapGet("/visuapi/state/visustate", () =>
            Results.Json(new { data.Active, data.Version }, WriteOptions));

        // GetDevicesAsync: JSON Credentials in, list of device names out.
        app.MapPost("/visuapi/state/discovery", async (HttpContext context) =>
        {
            var failure = await CheckApiCredentials(context, data);
            if (failure != null) return failure;
            return Results.Json(data.Devices.Select(d => d.Name).ToList(), WriteOptions);
        });

        // GetMainBackupConfigAsync: JSON Credentials in, MainBackupConfig out.
        app.MapPost("/visuapi/state/main-backup", async (HttpContext context) =>
        {
            var failure = await CheckApiCredentials(context, data);
            if (failure != null) return failure;
            var node = JsonSerializer.SerializeToNode(data.MainBackup, WriteOptions)!;
            return Results.Text(Substitute(node, context.Request).ToJsonString(), "application/json");
        });

        // The login page the web view shows after a rejected login.
        app.MapGet("/{device}/" + LoginPage, (string device, HttpContext context) =>
        {
            var deviceData = data.FindDevice(device);
            if (deviceData == null) return Results.NotFound();
            if (!data.Active) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            return Results.Content(LoginHtml(deviceData, []), "text/html; charset=utf-8");
        });

        // LogInAsync: form (username, password, clp, cla, touch, addlogindata). Success: a redirect
        // whose Location names the visualisation page with sesstok. Failure: 200 with the
        // loginErrors script line the gateway's regex reads.
        app.MapPost("/{device}/" + LoginPage, async (string device, HttpContext context) =>
        {
            var deviceData = data.FindDevice(device);
            if (deviceData == null) return Results.NotFound();
            if (!data.Active) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            if (!context.Request.HasFormContentType) return Results.BadRequest();

            var form = await context.Request.ReadFormAsync();
            var username = form["username"].ToString();
            var password = form["password"].ToString();
            if (!VisuData.Matches(deviceData.Users, username, password))
                return Results.Content(LoginHtml(deviceData, ["CredentialError"]), "text/html; charset=utf-8");

            var session = new VisuSession
            {
                Token = NewToken(),
                Device = deviceData.Name,
                Username = username,
                LoginParameters = form.Where(f => f.Key != "password")
                    .ToDictionary(f => f.Key, f => f.Value.ToString()),
            };
            server.Sessions[session.Token] = session;

            context.Response.Cookies.Append(SessionCookie, session.Token,
                new CookieOptions { Path = "/" + deviceData.Name, HttpOnly = true });

            // Relative to the device folder, as a browser posting the form resolves it; the
            // gateway prefixes "{endpoint}/{device}/" unless the location contains the device
            // name, in which case it only prefixes "{endpoint}/".
            var location = $"{VisuPage}?sesstok={session.Token}";
            if (location.Contains(device, StringComparison.OrdinalIgnoreCase) ||
                location.Contains(deviceData.Name, StringComparison.OrdinalIgnoreCase))
                location = $"{Uri.EscapeDataString(deviceData.Name)}/{location}";
            return Results.Redirect(location);
        });

        // The visualisation page the login redirect names (plus the gateway's &clp=..&cla=1&touch=true).
        app.MapGet("/{device}/" + VisuPage, (string device, HttpContext context) =>
        {
            var deviceData = data.FindDevice(device);
            if (deviceData == null) return Results.NotFound();
            if (!data.Active) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            var token = context.Request.Query["sesstok"].ToString();
            if (string.IsNullOrEmpty(token))
                token = context.Request.Cookies[SessionCookie] ?? "";
            if (!server.Sessions.TryGetValue(token, out var session) ||
                !string.Equals(session.Device, deviceData.Name, StringComparison.OrdinalIgnoreCase))
            {
                // An unknown session sends the browser to the login page, as a lost session does.
                return Results.Redirect(LoginPage);
            }

            var viewId = context.Request.Query["viewid"].ToString();
            if (string.IsNullOrEmpty(viewId)) viewId = "Main";
            return Results.Content(VisuHtml(deviceData, session, viewId, context.Request, data), "text/html; charset=utf-8");
        });

        // UpdateClientParams / PageUnload: GET ?sesstok=&viewid=&cmd=&cmddata[key]=value...
        app.MapGet("/{device}/server/command.asv", (string device, HttpContext context) =>
        {
            var deviceData = data.FindDevice(device);
            if (deviceData == null) return Results.NotFound();
            if (!data.Active) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            var query = context.Request.Query;
            var token = query["sesstok"].ToString();
            if (!server.Sessions.TryGetValue(token, out var session) ||
                !string.Equals(session.Device, deviceData.Name, StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            var command = query["cmd"].ToString();
            var viewId = query["viewid"].ToString();
            var commandData = query
                .Where(q => q.Key.StartsWith("cmddata[", StringComparison.Ordinal) && q.Key.EndsWith(']'))
                .ToDictionary(q => q.Key["cmddata[".Length..^1], q => q.Value.ToString());

            switch (command)
            {
                case "setclientparams":
                    session.ClientParams = commandData;
                    session.ClientParamsViewId = viewId;
                    break;
                case "forcepageunload":
                    session.AddPageUnload(viewId);
                    break;
                default:
                    return Results.BadRequest();
            }

            session.LastCommand = command;
            session.LastViewId = viewId;
            session.LastCommandData = commandData;
            return Results.Json(new { cmd = command, viewid = viewId, result = "ok" }, WriteOptions);
        });

        // ByodService.GetProfileFromUrl: {environment}/byod/profile?accessKey=KEY → ConfigurationProfile.
        app.MapGet("/byod/profile", (HttpContext context) =>
        {
            var accessKey = context.Request.Query["accessKey"].ToString();
            if (string.IsNullOrEmpty(accessKey) || !data.Profiles.TryGetValue(accessKey, out var profile))
                return Results.NotFound();

            var node = (JsonObject)Substitute(profile.DeepClone(), context.Request);
            node["AccessKey"] = accessKey;
            return Results.Text(node.ToJsonString(), "application/json");
        });

        // GetByodLogoAsync: the profile's ByodLogoUrl / ByodBackgroundImgUrl point here.
        app.MapGet("/byod/images/{name}", (string name) =>
        {
            if (!data.Images.TryGetValue(name, out var base64)) return Results.NotFound();
            var contentType = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream",
            };
            return Results.Bytes(Convert.FromBase64String(base64), contentType);
        });
    }

    /// <summary>
    /// The gateway maps 400 to bad credentials and 503 to "core server not available"; null means
    /// the credentials are accepted.
    /// </summary>
    private static async Task<IResult?> CheckApiCredentials(HttpContext context, VisuData data)
    {
        if (!data.Active) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

        UserAccount? credentials;
        try
        {
            credentials = await JsonSerializer.DeserializeAsync<UserAccount>(context.Request.Body, VisuData.ReadOptions);
        }
        catch (JsonException)
        {
            return Results.BadRequest();
        }

        return VisuData.Matches(data.Accounts, credentials?.Username, credentials?.Password) ? null : Results.BadRequest();
    }

    /// <summary>Replaces {origin} and {host} in strings and a "{port}" value with the request's own address.</summary>
    private static JsonNode Substitute(JsonNode node, HttpRequest request)
    {
        var origin = $"{request.Scheme}://{request.Host}";
        var host = request.Host.Host;
        var port = request.Host.Port ?? (request.IsHttps ? 443 : 80);

        JsonNode? Walk(JsonNode? n)
        {
            switch (n)
            {
                case JsonObject obj:
                    foreach (var key in obj.Select(p => p.Key).ToList())
                        obj[key] = Walk(obj[key]?.DeepClone());
                    return obj;
                case JsonArray array:
                    for (var i = 0; i < array.Count; i++)
                        array[i] = Walk(array[i]?.DeepClone());
                    return array;
                case JsonValue value when value.TryGetValue<string>(out var text):
                    if (text == "{port}") return JsonValue.Create(port);
                    return JsonValue.Create(text.Replace("{origin}", origin).Replace("{host}", host));
                default:
                    return n;
            }
        }

        return Walk(node)!;
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=VisuServer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string LoginHtml(DeviceData device, IEnumerable<string> errorKeys)
    {
        var errors = string.Join(",", errorKeys.Select(k => $"{{\"errorKey\":\"{k}\"}}"));
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
          .Append(WebUtility.HtmlEncode(device.Title)).Append(" - Login</title>\n");
        // One line, as the gateway's regex (?<=\{"loginErrors":)(.*)(?=\};) reads it.
        sb.Append("<script>var visuLoginState = {\"loginErrors\":[").Append(errors).Append("]};</script>\n");
        sb.Append("</head><body>\n<h1>").Append(WebUtility.HtmlEncode(device.Title)).Append("</h1>\n");
        if (errors.Length > 0)
            sb.Append("<p class=\"error\">").Append(WebUtility.HtmlEncode(string.Join(", ", errorKeys))).Append("</p>\n");
        sb.Append("<form method=\"post\" action=\"").Append(LoginPage).Append("\">\n")
          .Append("<input name=\"username\"> <input name=\"password\" type=\"password\"> <button type=\"submit\">Login</button>\n")
          .Append("</form>\n</body></html>\n");
        return sb.ToString();
    }

    private static string VisuHtml(DeviceData device, VisuSession session, string viewId, HttpRequest request, VisuData data)
    {
        var caption = device.Views.FirstOrDefault(v => v.Id == viewId)?.Caption ?? viewId;
        var (width, height) = session.ClientSize;
        var devicePath = $"{request.Scheme}://{request.Host}/{Uri.EscapeDataString(device.Name)}/{VisuPage}";

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
          .Append(WebUtility.HtmlEncode($"{device.Title} - {caption}")).Append("</title></head>\n<body>\n");
        sb.Append("<h1 id=\"device\">").Append(WebUtility.HtmlEncode(device.Title)).Append("</h1>\n");
        sb.Append("<dl>\n")
          .Append("<dt>View</dt><dd id=\"view\">").Append(WebUtility.HtmlEncode(viewId)).Append("</dd>\n")
          .Append("<dt>Caption</dt><dd id=\"caption\">").Append(WebUtility.HtmlEncode(caption)).Append("</dd>\n")
          .Append("<dt>User</dt><dd id=\"user\">").Append(WebUtility.HtmlEncode(session.Username)).Append("</dd>\n")
          .Append("<dt>Client size</dt><dd id=\"client-size\">")
          .Append(WebUtility.HtmlEncode($"{width ?? "?"}x{height ?? "?"}")).Append("</dd>\n")
          .Append("<dt>Server version</dt><dd id=\"version\">").Append(WebUtility.HtmlEncode(data.Version)).Append("</dd>\n")
          .Append("</dl>\n<ul id=\"views\">\n");
        // Links that open another view go through the client's nxaweb scheme (WebViewPayloadParser).
        foreach (var view in device.Views.Where(v => v.Id != viewId))
        {
            var target = $"{devicePath}?sesstok={session.Token}&viewid={Uri.EscapeDataString(view.Id)}";
            var link = $"nxaweb://open?viewid={Uri.EscapeDataString(view.Id)}&caption={Uri.EscapeDataString(view.Caption)}&url={Uri.EscapeDataString(target)}";
            sb.Append("<li><a href=\"").Append(WebUtility.HtmlEncode(link)).Append("\">")
              .Append(WebUtility.HtmlEncode(view.Caption)).Append("</a></li>\n");
        }
        sb.Append("</ul>\n</body></html>\n");
        return sb.ToString();
    }
}

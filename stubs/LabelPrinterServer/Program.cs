// Stand-in for the label printer server, which can't be had here: a plain ASP.NET Core server
// with the SignalR hub /print and all state in memory. It answers the routes the desktop program
// (002) and the client library (003) call, reads its label types, print endpoint map, token claims
// and update settings from appsettings.json ("Stub") and its sample templates from templates/, and
// has a few /stub/ routes standing in for the people and systems behind the real server.
// Start: dotnet run --project stubs/LabelPrinterServer -- --urls http://127.0.0.1:5080
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Connections.Features;
using Microsoft.AspNetCore.SignalR;
using Norlalor.LabelPrinter.Contracts;
using Norlalor.LabelPrinter.Contracts.Authentication;
using Norlalor.LabelPrinter.Contracts.Clients;
using Norlalor.LabelPrinter.Contracts.Settings;
using Norlalor.Primitives;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>()
    ?? throw new InvalidOperationException("appsettings.json has no Stub section");
Uuid.Parse(settings.UnitId);
builder.Services.AddSingleton(settings).AddSingleton<State>();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddSignalR();
var app = builder.Build();
var state = app.Services.GetRequiredService<State>();
state.LoadTemplates(settings.TemplatesFolder);

// The desktop program sends its token in the AuthToken header; only tokens this server issued and
// did not revoke count.
string? KnownToken(HttpRequest r) => r.Headers["AuthToken"].FirstOrDefault() is { } t && state.IsKnown(t) ? t : null;

// --- Device registration and tokens (desktop: AuthClient) ---
app.MapPost("/auth/devices/register", () => state.Register());
app.MapPost("/auth/devices/check-registration", (CheckRegistrationRequest request) => state.Check(request.PendingRegistrationId));
app.MapPost("/auth/devices/refresh-token", (HttpRequest r) =>
    KnownToken(r) is not null ? Results.Ok(new RefreshTokenResponse(state.Issue())) : Results.Unauthorized());

// --- What the desktop program reads (PrinterTypesFetcherClient, TemplatesClient, HeartbeatClient) ---
app.MapGet("/printer-types", (HttpRequest r) =>
    KnownToken(r) is null ? Results.Unauthorized() : Results.Ok(new GetPrinterTypesResponse(settings.LabelTypes)));

app.MapGet("/templates/{templateId}", (string templateId, HttpContext c) =>
{
    if (KnownToken(c.Request) is null) return Results.Unauthorized();
    if (state.Template(templateId) is not { } template) return Results.NotFound();
    // CachingHttpMessageHandler keeps the headers of a 304 in place of the cached ones, so the 304
    // carries ETag and Cache-Control too.
    var etag = $"\"{Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(template)))[..16]}\"";
    c.Response.Headers.ETag = etag;
    c.Response.Headers.CacheControl = $"max-age={(int)settings.TemplateMaxAge.TotalSeconds}";
    var matches = c.Request.Headers.IfNoneMatch.SelectMany(v => v!.Split(',')).Any(v => v.Trim() is var tag && (tag == etag || tag == "*"));
    return matches ? Results.StatusCode(StatusCodes.Status304NotModified) : Results.Ok(template);
});

// The desktop sends an empty body with its AuthToken; the client library (an internal service, like
// its /api/internal routes, which carry no token) sends a JSON body "{}" and no AuthToken. A request
// that has an AuthToken header, or no JSON body, is the desktop's and needs a known token.
app.MapPost("/heartbeat", (HttpRequest r) =>
{
    var fromService = !r.Headers.ContainsKey("AuthToken") && r.HasJsonContentType();
    var key = fromService ? "internal service" : KnownToken(r);
    if (key is null) return Results.Unauthorized();
    state.Heartbeat(key);
    return Results.Ok();
});

// --- Remote logging (desktop: RemoteSink posts a JSON array; the OTLP sink posts HTTP/protobuf) ---
app.MapPost("/logs", (JsonElement[] entries, HttpRequest r) =>
{
    state.AddLogs(entries, r.Headers["X-Batch-Client-Timestamp"].ToString());
    return Results.Ok();
});
app.MapPost("/v1/{signal}", async (string signal, HttpRequest r) =>
{
    using var body = new MemoryStream();
    await r.Body.CopyToAsync(body);
    state.AddOtlp(new OtlpRequest(DateTimeOffset.UtcNow, r.Path, r.ContentType, r.Headers.Authorization.ToString(), body.Length));
    return Results.Bytes([], "application/x-protobuf"); // an empty Export*ServiceResponse
});

// --- Auto-update (desktop: ApplicationVersionClient) ---
// Without Stub:UpdateVersion the answer is the version the caller runs, read from the desktop's
// User-Agent "name/version dotnet/runtime" (HeadersManager), so the updater sees nothing newer.
app.MapGet("/desktop_client/version/info", (HttpRequest r) =>
{
    var version = settings.UpdateVersion is { Length: > 0 } configured ? configured
        : Regex.Match(r.Headers.UserAgent.ToString(), @"/(\S+) dotnet/") is { Success: true } m ? m.Groups[1].Value : null;
    if (version is null)
        return Results.BadRequest("Stub:UpdateVersion is not set and the User-Agent is not the desktop's 'name/version dotnet/runtime'");
    var item = new XElement("item", new XElement("version", version), new XElement("url", $"{r.Scheme}://{r.Host}/desktop_client/update.zip"));
    return Results.Content(item.ToString(), "application/xml");
});
app.MapGet("/desktop_client/update.zip", () =>
{
    if (!Directory.Exists(settings.UpdateFolder)) return Results.NotFound();
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(settings.UpdateFolder, zip);
    zip.Position = 0;
    return Results.File(zip, "application/zip", "update.zip");
});

// --- Print hub (desktop: LabelFetcherClient). A plain 401 before the WebSocket upgrade or the
// negotiate request, which the client reports as "The server returned status code '401'...". ---
app.UseWhen(c => c.Request.Path.StartsWithSegments("/print"), branch => branch.Use(async (c, next) =>
{
    if (KnownToken(c.Request) is null)
    {
        c.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next(c);
}));
app.MapHub<PrintHub>("/print");

// --- What other services call (client library 003) ---
void MapPrint<T>(string name, Func<T, (string LabelId, string TemplateId, IReadOnlyDictionary<string, object> Fields, short Copies)> parts)
{
    var labelType = settings.PrintEndpoints.GetValueOrDefault(name);
    if (settings.LabelTypes.All(t => t.LabelType != labelType))
        throw new InvalidOperationException($"Stub:PrintEndpoints:{name} must name a label type of Stub:LabelTypes");
    app.MapPost($"/api/internal/print/{name}", async (T request, IHubContext<PrintHub> hub) =>
    {
        var (labelId, templateId, fields, copies) = parts(request);
        if (string.IsNullOrEmpty(labelId) || string.IsNullOrEmpty(templateId) || fields is null || copies < 1)
            return Results.BadRequest("labelId, templateId, fields and copies >= 1 are required");
        await hub.Clients.All.SendAsync("PrintV2", new LabelDtoV2(labelId, templateId, labelType, fields, copies));
        app.Logger.LogInformation("{Endpoint} label {LabelId} sent as PrintV2 with label type {LabelType}", name, labelId, labelType);
        return Results.Ok();
    });
}
MapPrint<PrintPackagingLabelRequest>("packaging_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));
MapPrint<PrintShelfLifeLabelRequest>("shelf_life_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));
MapPrint<PrintProductDetailsLabelRequest>("product_details_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));
MapPrint<PrintPackagingLabelRequest>("drink_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));
MapPrint<PrintPackagingLabelRequest>("snacks_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));
MapPrint<PrintManufactureWarehouseLabelRequest>("manufacture_warehouse_label", r => (r.LabelId, r.TemplateId, r.Fields, r.Copies));

app.MapPost("/api/internal/settings/set_pizzeria_templates", (SetPizzeriaTemplatesRequest request) =>
{
    if (request.Templates is null || request.Templates.Any(t => t is null || string.IsNullOrEmpty(t.Id) || t.Content is null))
        return Results.BadRequest("every template needs an id and content");
    foreach (var t in request.Templates) state.SetTemplate(new TemplateInfo(t.Id, t.Name ?? t.Id, t.Content));
    return Results.Ok();
});

// --- Stand-in controls ---
app.MapPost("/stub/registrations/{code:int}/approve", (int code) =>
    state.Decide(code, approve: true) is { } id ? Results.Ok(new { pendingRegistrationId = id }) : Results.NotFound());
app.MapPost("/stub/registrations/{code:int}/reject", (int code) =>
    state.Decide(code, approve: false) is { } id ? Results.Ok(new { pendingRegistrationId = id }) : Results.NotFound());
app.MapPost("/stub/revoke-tokens", () => Results.Ok(new { revoked = state.Revoke() }));
app.MapGet("/stub/received", () => state.Received());

app.Run();

/// <summary>The desktop program's Rendering.TemplateInfo, as GET /templates/{id} answers it.</summary>
record TemplateInfo(string Id, string Name, string Content);

record OtlpRequest(DateTimeOffset ReceivedUtc, string Path, string? ContentType, string Authorization, long Bytes);

record Confirmation(DateTimeOffset ReceivedUtc, string ConnectionId, string LabelId);

record HeartbeatCount(int Count, DateTimeOffset LastUtc);

record LogBatchEntry(DateTimeOffset ReceivedUtc, string BatchClientTimestamp, JsonElement Entry);

class HubConnectionInfo(string connectionId, string? transport, Dictionary<string, string> headers)
{
    public string ConnectionId { get; } = connectionId;
    public string? Transport { get; } = transport;
    public Dictionary<string, string> Headers { get; } = headers;
    public DateTimeOffset ConnectedUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? DisconnectedUtc { get; set; }
}

class Registration(Uuid id, int code, DateTimeOffset expiresUtc)
{
    public Uuid Id { get; } = id;
    public int Code { get; } = code;
    public DateTimeOffset ExpiresUtc { get; } = expiresUtc;
    public bool? Approved { get; set; }
    public string? Token { get; set; }
    public bool Expired => DateTimeOffset.UtcNow > ExpiresUtc;
}

class StubSettings
{
    public int CountryId { get; set; }
    public string UnitId { get; set; } = "";
    public bool SkipNegotiation { get; set; } = false;
    public TimeSpan RegistrationLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public string TemplatesFolder { get; set; } = "templates";
    public TimeSpan TemplateMaxAge { get; set; } = TimeSpan.FromMinutes(1);
    public PrinterType[] LabelTypes { get; set; } = [];
    public Dictionary<string, int> PrintEndpoints { get; set; } = [];
    public string UpdateVersion { get; set; } = "";
    public string UpdateFolder { get; set; } = "";
}

class PrintHub(State state) : Hub
{
    public override Task OnConnectedAsync()
    {
        state.Connected(Context);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.Disconnected(Context.ConnectionId);
        return Task.CompletedTask;
    }

    public void Confirm(string labelId) => state.Confirm(Context.ConnectionId, labelId);
}

/// <summary>Everything the stand-in knows, behind one lock.</summary>
class State(StubSettings settings, ILogger<State> logger)
{
    private static readonly string[] RecordedHeaders = ["AuthToken", "AppVersion", "User-Agent", "Accept-Language", "AppInstanceId"];
    private readonly object _gate = new();
    private readonly Dictionary<Uuid, Registration> _registrations = [];
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<string, TemplateInfo> _templates = [];
    private readonly Dictionary<string, HubCallerContext> _openConnections = [];
    private readonly List<HubConnectionInfo> _hubConnections = [];
    private readonly List<Confirmation> _confirmations = [];
    private readonly Dictionary<string, HeartbeatCount> _heartbeats = [];
    private readonly List<LogBatchEntry> _logEntries = [];
    private readonly List<OtlpRequest> _otlpRequests = [];

    public void LoadTemplates(string folder)
    {
        foreach (var file in Directory.GetFiles(folder, "*.html"))
        {
            var content = File.ReadAllText(file);
            var id = Path.GetFileNameWithoutExtension(file);
            var title = Regex.Match(content, "<title>(.*?)</title>", RegexOptions.Singleline);
            SetTemplate(new TemplateInfo(id, title.Success ? title.Groups[1].Value.Trim() : id, content));
        }
    }

    public void SetTemplate(TemplateInfo template)
    {
        lock (_gate) _templates[template.Id] = template;
    }

    public TemplateInfo? Template(string id)
    {
        lock (_gate) return _templates.GetValueOrDefault(id);
    }

    public RegisterDeviceResponse Register()
    {
        lock (_gate)
        {
            int code;
            do code = Random.Shared.Next(10_000);
            while (_registrations.Values.Any(r => r.Code == code && r.Approved is null && !r.Expired));
            var registration = new Registration(Uuid.CreateVersion7(), code, DateTimeOffset.UtcNow + settings.RegistrationLifetime);
            _registrations[registration.Id] = registration;
            logger.LogInformation("Registration pending with code {Code:0000}", code);
            return new RegisterDeviceResponse(registration.Id, registration.Code, registration.ExpiresUtc);
        }
    }

    public CheckRegistrationResponse Check(Uuid id)
    {
        static CheckRegistrationResponse Error(string code) => new(RegistrationStatus.Completed, RegistrationResult.Error, null, code);
        lock (_gate)
        {
            if (!_registrations.TryGetValue(id, out var r)) return Error("RegistrationNotFound");
            if (r.Approved == true) return new(RegistrationStatus.Completed, RegistrationResult.Success, r.Token, null);
            if (r.Approved == false) return Error("RegistrationRejected");
            if (r.Expired) return Error("RegistrationExpired");
            return new(RegistrationStatus.Pending, null, null, null);
        }
    }

    public Uuid? Decide(int code, bool approve)
    {
        lock (_gate)
        {
            var r = _registrations.Values.FirstOrDefault(r => r.Code == code && r.Approved is null && !r.Expired);
            if (r is null) return null;
            r.Approved = approve;
            r.Token = approve ? Issue() : null;
            logger.LogInformation("Registration {Code:0000} {Decision}", code, approve ? "approved" : "rejected");
            return r.Id;
        }
    }

    /// <summary>An unsigned JWT ("alg": "none", empty signature part) with the claims the desktop reads.</summary>
    public string Issue()
    {
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        var payload = new
        {
            jti = Guid.NewGuid().ToString("N"),
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            country_id = settings.CountryId,
            unit_id = settings.UnitId,
            skip_negotiation = settings.SkipNegotiation,
        };
        var token = $"{Part(new { alg = "none", typ = "JWT" })}.{Part(payload)}.";
        lock (_gate) _tokens.Add(token);
        return token;
    }

    public bool IsKnown(string token)
    {
        lock (_gate) return _tokens.Contains(token);
    }

    /// <summary>Forgets every token and closes the hub connections opened with them.</summary>
    public int Revoke()
    {
        int count;
        HubCallerContext[] open;
        lock (_gate)
        {
            count = _tokens.Count;
            _tokens.Clear();
            open = _openConnections.Values.ToArray();
        }
        foreach (var connection in open) connection.Abort();
        logger.LogInformation("Revoked {Count} tokens, closed {Connections} hub connections", count, open.Length);
        return count;
    }

    public void Heartbeat(string key)
    {
        lock (_gate)
            _heartbeats[key] = new HeartbeatCount(_heartbeats.GetValueOrDefault(key)?.Count + 1 ?? 1, DateTimeOffset.UtcNow);
    }

    public void AddLogs(JsonElement[] entries, string batchClientTimestamp)
    {
        lock (_gate) _logEntries.AddRange(entries.Select(e => new LogBatchEntry(DateTimeOffset.UtcNow, batchClientTimestamp, e)));
    }

    public void AddOtlp(OtlpRequest request)
    {
        lock (_gate) _otlpRequests.Add(request);
    }

    public void Connected(HubCallerContext context)
    {
        var request = context.GetHttpContext()!.Request;
        var headers = RecordedHeaders.Where(h => request.Headers.ContainsKey(h)).ToDictionary(h => h, h => request.Headers[h].ToString());
        var transport = context.Features.Get<IHttpTransportFeature>()?.TransportType.ToString();
        lock (_gate)
        {
            _openConnections[context.ConnectionId] = context;
            _hubConnections.Add(new HubConnectionInfo(context.ConnectionId, transport, headers));
        }
        logger.LogInformation("Hub connection {ConnectionId} opened over {Transport}", context.ConnectionId, transport);
    }

    public void Disconnected(string connectionId)
    {
        lock (_gate)
        {
            _openConnections.Remove(connectionId);
            foreach (var c in _hubConnections.Where(c => c.ConnectionId == connectionId)) c.DisconnectedUtc = DateTimeOffset.UtcNow;
        }
    }

    public void Confirm(string connectionId, string labelId)
    {
        lock (_gate) _confirmations.Add(new Confirmation(DateTimeOffset.UtcNow, connectionId, labelId));
        logger.LogInformation("Label {LabelId} confirmed", labelId);
    }

    public object Received()
    {
        lock (_gate)
            return new
            {
                confirmations = _confirmations.ToArray(),
                heartbeats = new Dictionary<string, HeartbeatCount>(_heartbeats),
                logEntries = _logEntries.ToArray(),
                otlpRequests = _otlpRequests.ToArray(),
                hubConnections = _hubConnections.ToArray(),
            };
    }
}

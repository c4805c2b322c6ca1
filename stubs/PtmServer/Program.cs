// Stand-in for the PTM server: the PTM REST API for both regions (under /row and /usa), the Bellato
// PTSet gateway and its program media (over HTTPS), and the BankID sign-in (BankId.cs). Everything
// is kept in memory, seeded from the data folder (Store.cs). Bound to 127.0.0.1 only.
//
// Options (command line --Name value, or environment PTMSERVER_Name):
//   HttpPort (5080), HttpsPort (5443), Data (the data folder copied next to the build),
//   CertFile (where the HTTPS certificate is written as PEM; default <temp>/ptmserver.crt),
//   TokenLifetime (seconds an access token lives; 3600), BankIdTimeout (seconds an order lives; 180).
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using PtmServer;

// Configuration is read first, then the Store is loaded and the certificate is written before
// Kestrel is set up, because the HTTPS listener on the loopback address takes that certificate.
// Each region gets a route group whose handlers find the caller by a Bearer access token issued
// for that same region, so a token from /row is refused under /usa. The region handlers written
// out in the loop lock the single store object around each read and change, since requests can run
// at the same time. Mails are only written to the console. The PTSet routes read program XML and
// media straight from the data folder, and {{GATEWAY}} is replaced in the XML with the HTTPS
// gateway URL.
var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("PTMSERVER_");
var cfg = builder.Configuration;
int httpPort = cfg.GetValue("HttpPort", 5080);
int httpsPort = cfg.GetValue("HttpsPort", 5443);
string dataDir = Path.GetFullPath(cfg["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
string certFile = Path.GetFullPath(cfg["CertFile"] ?? Path.Combine(Path.GetTempPath(), "ptmserver.crt"));

var store = Store.Load(dataDir, cfg.GetValue("TokenLifetime", 3600));
var certificate = Store.CreateCertificate(certFile);
BankId.Timeout = TimeSpan.FromSeconds(cfg.GetValue("BankIdTimeout", 180));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, httpPort);
    k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(certificate));
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var app = builder.Build();

string gateway = $"https://127.0.0.1:{httpsPort}/PT_IntegrationService/api/PTSet";
static string? Str(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
static IResult Json(object value, int status = 200) => Results.Json(value, statusCode: status);

foreach (var region in Store.Regions)
{
    var api = app.MapGroup("/" + region);
    User? Auth(HttpRequest request) => store.UserForToken(request.Headers.Authorization.ToString(), region);
    string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}/{region}";

    // The form body arrives as text/plain.
    api.MapPost("/api/v2/token", async (HttpRequest request) =>
    {
        var form = QueryHelpers.ParseQuery(await new StreamReader(request.Body).ReadToEndAsync());
        string Field(string key) => form.TryGetValue(key, out var v) ? v.ToString() : "";
        lock (store)
        {
            switch (Field("grant_type"))
            {
                case "password":
                    var user = store.FindByEmail(Field("username"), region);
                    if (user?.Password == null || user.Password != Field("password"))
                        return Json(new { error = "invalid_grant" }, 400);
                    if (!user.Verified)
                        return Json(new { error = "email_not_verified" }, 401);
                    return Json(store.IssueToken(user, region));
                case "refresh_token":
                    if (store.RefreshTokens.TryGetValue(Field("refresh_token"), out var session) && session.Region == region && store.Users.Contains(session.User))
                        return Json(store.IssueToken(session.User, region, Field("refresh_token")));
                    return Json(new { error = "invalid_grant" }, 400);
                default:
                    return Json(new { error = "unsupported_grant_type" }, 400);
            }
        }
    });

    api.MapDelete("/api/v2/token", (HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            store.RevokeTokens(user, request.Headers.Authorization.ToString());
            return Results.Ok();
        }
    });

    api.MapPost("/api/v2/token/verify", (HttpRequest request) =>
    {
        lock (store) return Auth(request) == null ? Results.Unauthorized() : Results.Ok();
    });

    api.MapPost("/api/v2/email/status", (JsonObject body) =>
    {
        lock (store) return Json(store.FindByEmail(Str(body, "email"), region) == null ? "available" : "reserved");
    });

    api.MapPost("/api/v2/email/resend-verify", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            var user = store.FindByEmail(Str(body, "email"), region);
            if (user == null) return Results.NotFound();
            if (user.Verified) return Results.Conflict();
            store.SendVerificationMail(user, Base(request));
            return Results.Ok();
        }
    });

    api.MapGet("/verify-email", (string? token) =>
    {
        lock (store)
        {
            if (token == null || !store.VerifyTokens.Remove(token, out var user)) return Results.Text("Unknown or used link.\n", statusCode: 404);
            user.Verified = true;
            return Results.Text($"The address {user.Email} is confirmed. You can sign in now.\n");
        }
    });

    api.MapPost("/api/v2/password/request-reset", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            var user = store.FindByEmail(Str(body, "email"), region);
            if (user == null) return Results.NotFound();
            string token = Store.NewToken();
            store.ResetTokens[token] = user;
            Store.PrintMail(user.Email!, "Reset your password",
                $"Open this link, with your new password after password=, to set it:\n{Base(request)}/reset-password?token={token}&password=");
            return Results.Ok();
        }
    });

    api.MapGet("/reset-password", (string? token, string? password) =>
    {
        lock (store)
        {
            if (token == null || !store.ResetTokens.TryGetValue(token, out var user)) return Results.Text("Unknown or used link.\n", statusCode: 404);
            if (string.IsNullOrEmpty(password))
                return Results.Content($"<form method=\"get\"><input type=\"hidden\" name=\"token\" value=\"{token}\">New password: <input name=\"password\" type=\"password\"><button>Set</button></form>", "text/html");
            store.ResetTokens.Remove(token);
            user.Password = password;
            return Results.Text($"The password of {user.Email} is changed.\n");
        }
    });

    api.MapGet("/api/v2/user", (HttpRequest request) =>
    {
        lock (store) return Auth(request) is { } user ? Json(user.ToUserData()) : Results.Unauthorized();
    });

    api.MapPost("/api/v2/user", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            string? email = Str(body, "email"), password = Str(body, "password");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return Results.BadRequest();
            if (store.FindByEmail(email) != null) return Results.Conflict();
            var user = new User
            {
                Email = email, Password = password, Region = region, Language = Str(body, "language"),
                EulaAcceptedTimestamp = body["eulaAcceptedTimestamp"]?.GetValue<long>() ?? 0
            };
            store.Users.Add(user);
            store.SendVerificationMail(user, Base(request));
            return Json(user.ToUserData());
        }
    });

    api.MapPut("/api/v2/user", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            user.Email = Str(body, "email") ?? user.Email;
            user.Language = Str(body, "language") ?? user.Language;
            long eula = body["eulaAcceptedTimestamp"]?.GetValue<long>() ?? 0;
            if (eula > 0) user.EulaAcceptedTimestamp = eula;
            return Results.NoContent();
        }
    });

    api.MapDelete("/api/v2/user", (HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            store.RevokeTokens(user);
            store.Users.Remove(user);
            return Results.NoContent();
        }
    });

    // A null password adds a free address to the signed-in account (to be verified); with a
    // password the signed-in identity joins the existing account with that address and password.
    api.MapPost("/api/v2/user/link", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            string? email = Str(body, "email"), password = Str(body, "password");
            if (string.IsNullOrWhiteSpace(email)) return Results.BadRequest();
            var existing = store.FindByEmail(email);
            if (password == null)
            {
                if (existing != null) return Results.Conflict();
                user.Email = email;
                user.Verified = false;
                store.SendVerificationMail(user, Base(request));
                return Results.NoContent();
            }
            if (existing == null || existing.Region != region) return Results.NotFound();
            if (existing.Password != password) return Results.StatusCode(403);
            store.Merge(user, existing);
            return Results.NoContent();
        }
    });

    api.MapGet("/api/v1/execution", (HttpRequest request, long? lastModified, string? guid) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            var items = user.Executions
                .Where(e => e.Modified >= (lastModified ?? 0) && (guid == null || Str(e.Item, "programId") == guid))
                .Select(e => e.Item.DeepClone());
            return Json(new { lastModified = Store.Now(), items });
        }
    });

    // Each posted item is kept as posted, given a server id (a new GUID, so ids stay unique across
    // restarts of the stand-in; or it replaces the item with its id),
    // and echoed with the client's localId.
    api.MapPost("/api/v1/execution", (JsonObject body, HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            var echo = new JsonArray();
            foreach (var node in body["items"]?.AsArray() ?? [])
            {
                if (node is not JsonObject posted) continue;
                var item = posted.DeepClone().AsObject();
                item.Remove("localId");
                string id = Str(item, "id") ?? Guid.NewGuid().ToString();
                item["id"] = id;
                user.Executions.RemoveAll(e => Str(e.Item, "id") == id);
                user.Executions.Add(new Execution(item, Store.Now()));
                var answer = item.DeepClone().AsObject();
                answer["localId"] = posted["localId"]?.DeepClone();
                echo.Add(answer);
            }
            return Json(new JsonObject { ["lastModified"] = Store.Now(), ["items"] = echo });
        }
    });

    api.MapGet("/api/v1/program", (HttpRequest request) =>
    {
        lock (store)
        {
            if (Auth(request) is not { } user) return Results.Unauthorized();
            return Json(new { programs = user.Programs.Select(store.ToProgramInfo) });
        }
    });

    BankId.Map(api, store);
}

BankId.MapApprove(app, store);

// Bellato PTSet gateway: the program XML, 410 Gone for an unknown program.
app.MapGet("/PT_IntegrationService/api/PTSet/GetSet", (string? PrintDataId) =>
{
    var file = store.ProgramFile(PrintDataId);
    if (file == null) return Results.StatusCode(410);
    return Results.Text(File.ReadAllText(file).Replace("{{GATEWAY}}", gateway), "application/xml");
});

// Program media the XML names (logo, pictures, thumbnails with Thumbnail=1, videos, link pages).
app.MapGet("/PT_IntegrationService/api/PTSet/Media", (string? File, int? Thumbnail) =>
{
    var path = store.MediaFile(File, Thumbnail == 1);
    if (path == null) return Results.NotFound();
    new FileExtensionContentTypeProvider().TryGetContentType(path, out var type);
    return Results.File(path, type ?? "application/octet-stream");
});

Console.WriteLine($"PTM server stand-in: data {dataDir}");
Console.WriteLine($"  PTM API   http://127.0.0.1:{httpPort}/row  http://127.0.0.1:{httpPort}/usa");
Console.WriteLine($"  gateway   https://127.0.0.1:{httpsPort}  (certificate written to {certFile})");
Console.WriteLine($"  BankID    POST http://127.0.0.1:{httpPort}/bankid/approve[?orderRef=|autoStartToken=&personalNumber=&step=sign|complete|cancel]");
app.Run();

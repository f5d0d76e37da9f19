// STAND-IN, not the real services: a local replacement for the Dropbox API, the Google Drive API,
// Microsoft Graph (OneDrive), their OAuth token endpoints and the built-in mail relay, so that the
// service's cloud destinations and mailed reports can run on a machine without those services.
// It listens on 127.0.0.1:443 under the real host names (mapped to 127.0.0.1 in /etc/hosts by
// tests/servers.sh), serves only the calls that the engines, CloudOAuth and EmailService make,
// and keeps files in a folder. Settings, from the environment:
//   CLOUDSTUB_DATA             data folder: dropbox/, gdrive/, onedrive/, outbox/ (mails as JSON)
//   CLOUDSTUB_CERT, _KEY       PEM certificate and key for HTTPS
//   CLOUDSTUB_REFRESH_TOKENS   comma-separated refresh tokens that the token endpoints accept
// Access tokens are handed out only for those refresh tokens; any other bearer token gets 401.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

var data = Environment.GetEnvironmentVariable("CLOUDSTUB_DATA") ?? "/tmp/pgbt/cloud";
var refreshTokens = (Environment.GetEnvironmentVariable("CLOUDSTUB_REFRESH_TOKENS") ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
var accessTokens = new ConcurrentDictionary<string, bool>();
var sessions = new ConcurrentDictionary<string, string>();   // upload session id → target file
string Store(string area) => Directory.CreateDirectory(Path.Combine(data, area)).FullName;
string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");

var builder = WebApplication.CreateBuilder(args);
var cert = X509Certificate2.CreateFromPemFile(
    Environment.GetEnvironmentVariable("CLOUDSTUB_CERT")!, Environment.GetEnvironmentVariable("CLOUDSTUB_KEY"));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// Bearer check for every API call but the token endpoints, the mail relay and upload sessions.
app.Use(async (ctx, next) =>
{
    var p = ctx.Request.Path.Value ?? "";
    bool open = p.EndsWith("/token") || p == "/v1/send" || p.StartsWith("/stub-upload/");
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!open && !(auth.StartsWith("Bearer ") && accessTokens.ContainsKey(auth[7..])))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "invalid_access_token" });
        return;
    }
    await next();
});

// ---------------- OAuth token endpoints ----------------
async Task<IResult> Token(HttpRequest req)
{
    var form = await req.ReadFormAsync();
    // Any client_id is accepted here, and handed-out access tokens stay valid for the whole
    // process even though expires_in says 3600; the real endpoints check the client id and stop
    // honoring a token once it expires.
    if (form["grant_type"] != "refresh_token" || !refreshTokens.Contains(form["refresh_token"].ToString()))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
    var token = "at_" + Guid.NewGuid().ToString("N");
    accessTokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 3600 });
}
app.MapPost("/oauth2/token", Token).RequireHost("api.dropboxapi.com");
app.MapPost("/token", Token).RequireHost("oauth2.googleapis.com");
app.MapPost("/common/oauth2/v2.0/token", Token).RequireHost("login.microsoftonline.com");

// ---------------- mail relay ----------------
app.MapPost("/v1/send", async (HttpContext ctx) =>
{
    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
    var file = Path.Combine(Store("outbox"), $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.json");
    await File.WriteAllTextAsync(file, doc.RootElement.GetRawText());
    return Results.Json(new { ok = true });
}).RequireHost("api.solnelor.example");

// ---------------- Dropbox ----------------
string DbxFile(string path) => Path.Combine(Store("dropbox"), path.Trim('/'));
JsonElement Arg(HttpContext ctx) => JsonDocument.Parse(ctx.Request.Headers["Dropbox-API-Arg"].ToString()).RootElement;
object DbxMeta(string full) => new Dictionary<string, object>
{
    [".tag"] = Directory.Exists(full) ? "folder" : "file",
    ["name"] = Path.GetFileName(full),
    ["path_display"] = "/" + Path.GetRelativePath(Store("dropbox"), full).Replace('\\', '/'),
    ["size"] = File.Exists(full) ? new FileInfo(full).Length : 0,
    ["server_modified"] = Iso(File.GetLastWriteTimeUtc(full)),
};
async Task<string> SaveBody(HttpRequest req, string file, bool append = false)
{
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    await using (var fs = new FileStream(file, append ? FileMode.Append : FileMode.Create)) await req.Body.CopyToAsync(fs);
    return file;
}

// Only account_id is returned, where Dropbox's account record carries many more fields.
app.MapPost("/2/users/get_current_account", () => Results.Json(new { account_id = "dbid:stub" })).RequireHost("api.dropboxapi.com");
app.MapPost("/2/files/upload", async (HttpRequest req) =>
    Results.Json(DbxMeta(await SaveBody(req, DbxFile(Arg(req.HttpContext).GetProperty("path").GetString()!)))))
    .RequireHost("content.dropboxapi.com");
app.MapPost("/2/files/upload_session/start", async (HttpContext ctx) =>
{
    var id = Guid.NewGuid().ToString("N");
    sessions[id] = await SaveBody(ctx.Request, Path.Combine(Store("sessions"), id));
    return Results.Json(new { session_id = id });
}).RequireHost("content.dropboxapi.com");
app.MapPost("/2/files/upload_session/{step}", async (HttpContext ctx, string step) =>
{
    var arg = Arg(ctx);
    var cursor = arg.GetProperty("cursor");
    if (!sessions.TryGetValue(cursor.GetProperty("session_id").GetString()!, out var part))
        return Results.Json(new { error_summary = "not_found/" }, statusCode: 409);
    if (new FileInfo(part).Length != cursor.GetProperty("offset").GetInt64())
        return Results.Json(new { error_summary = "incorrect_offset/" }, statusCode: 409);
    await SaveBody(ctx.Request, part, append: true);
    if (step != "finish") return Results.Json(new { });
    var target = DbxFile(arg.GetProperty("commit").GetProperty("path").GetString()!);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Move(part, target, true);
    return Results.Json(DbxMeta(target));
}).RequireHost("content.dropboxapi.com");
// Only the bytes are sent; Dropbox's download also returns the file's metadata in a
// Dropbox-API-Result response header.
app.MapPost("/2/files/download", async (HttpContext ctx) =>
{
    var file = DbxFile(Arg(ctx).GetProperty("path").GetString()!);
    if (!File.Exists(file)) return Results.Json(new { error_summary = "path/not_found/" }, statusCode: 409);
    await ctx.Response.SendFileAsync(file);
    return Results.Empty;
}).RequireHost("content.dropboxapi.com");
app.MapPost("/2/files/list_folder/{**more}", async (HttpContext ctx) =>
{
    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
    string path; int from = 0;
    if (doc.RootElement.TryGetProperty("cursor", out var c))
    {
        var parts = Encoding.UTF8.GetString(Convert.FromBase64String(c.GetString()!)).Split('\n');
        (path, from) = (parts[0], int.Parse(parts[1]));
    }
    else path = doc.RootElement.GetProperty("path").GetString()!;
    var dir = DbxFile(path);
    if (!Directory.Exists(dir)) return Results.Json(new { error_summary = "path/not_found/" }, statusCode: 409);
    const int page = 100;
    var all = Directory.GetFileSystemEntries(dir).Order().ToList();
    bool more = all.Count > from + page;
    return Results.Json(new
    {
        entries = all.Skip(from).Take(page).Select(DbxMeta),
        cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes(path + "\n" + (from + page))),
        has_more = more,
    });
}).RequireHost("api.dropboxapi.com");
app.MapPost("/2/files/delete_v2", async (HttpContext ctx) =>
{
    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
    var file = DbxFile(doc.RootElement.GetProperty("path").GetString()!);
    // Only files can be deleted here, and a folder path gets not_found; Dropbox's delete_v2 also
    // removes folders.
    if (!File.Exists(file)) return Results.Json(new { error_summary = "path_lookup/not_found/" }, statusCode: 409);
    var meta = DbxMeta(file);
    File.Delete(file);
    return Results.Json(new { metadata = meta });
}).RequireHost("api.dropboxapi.com");

// ---------------- Google Drive: ids are the base64url of the path in the store, "root" the top ----------------
string IdOf(string rel) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(rel));
string RelOf(string id) => Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id));
string GId(string full) => Path.GetRelativePath(Store("gdrive"), full) is var rel && rel == "." ? "root" : IdOf(rel);
string GPath(string id) => id == "root" ? Store("gdrive") : Path.Combine(Store("gdrive"), RelOf(id));
object GMeta(string full) => Directory.Exists(full)
    ? new { id = GId(full), name = Path.GetFileName(full), mimeType = "application/vnd.google-apps.folder", modifiedTime = Iso(Directory.GetLastWriteTimeUtc(full)) }
    : new { id = GId(full), name = Path.GetFileName(full), mimeType = "application/octet-stream", size = new FileInfo(full).Length.ToString(), modifiedTime = Iso(File.GetLastWriteTimeUtc(full)) };
async Task<(JsonElement meta, string tmp)> ReadMultipart(HttpRequest req)
{
    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(req.ContentType).Boundary).Value!;
    var reader = new MultipartReader(boundary, req.Body);
    var metaSection = await reader.ReadNextSectionAsync();
    var meta = (await JsonDocument.ParseAsync(metaSection!.Body)).RootElement;
    var tmp = Path.Combine(Store("sessions"), Guid.NewGuid().ToString("N"));
    await using (var fs = File.Create(tmp)) await (await reader.ReadNextSectionAsync())!.Body.CopyToAsync(fs);
    return (meta, tmp);
}

app.MapGet("/drive/v3/about", () => Results.Json(new { user = new { displayName = "stub" } })).RequireHost("www.googleapis.com");
// Only the parent, exact-name and folder-type clauses of q are read, and all matches come back in
// one response with no nextPageToken; Drive evaluates the whole query and pages its results.
app.MapGet("/drive/v3/files", (string q) =>
{
    var parent = GPath(Regex.Match(q, @"'([^']*)' in parents").Groups[1].Value);
    var name = Regex.Match(q, @"name = '((?:[^'\\]|\\.)*)'");
    bool folders = q.Contains("mimeType = 'application/vnd.google-apps.folder'");
    var found = !Directory.Exists(parent) ? new List<string>() : Directory.GetFileSystemEntries(parent)
        .Where(f => !name.Success || Path.GetFileName(f) == name.Groups[1].Value.Replace("\\'", "'"))
        .Where(f => !folders || Directory.Exists(f)).Order().ToList();
    return Results.Json(new { files = found.Select(GMeta) });
}).RequireHost("www.googleapis.com");
app.MapPost("/drive/v3/files", async (HttpContext ctx) =>
{
    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
    var m = doc.RootElement;
    var dir = Directory.CreateDirectory(Path.Combine(GPath(m.GetProperty("parents")[0].GetString()!), m.GetProperty("name").GetString()!));
    return Results.Json(GMeta(dir.FullName));
}).RequireHost("www.googleapis.com");
app.MapPost("/upload/drive/v3/files", async (HttpContext ctx) =>
{
    var (meta, tmp) = await ReadMultipart(ctx.Request);
    var target = Path.Combine(GPath(meta.GetProperty("parents")[0].GetString()!), meta.GetProperty("name").GetString()!);
    File.Move(tmp, target, true);
    return Results.Json(GMeta(target));
}).RequireHost("www.googleapis.com");
app.MapMethods("/upload/drive/v3/files/{id}", new[] { "PATCH" }, async (HttpContext ctx, string id) =>
{
    var target = GPath(id);
    if (!File.Exists(target)) return Results.Json(new { error = "notFound" }, statusCode: 404);
    var (_, tmp) = await ReadMultipart(ctx.Request);
    File.Move(tmp, target, true);
    return Results.Json(GMeta(target));
}).RequireHost("www.googleapis.com");
// The content is sent whatever the query string says; Drive returns content only with alt=media
// and the file's metadata otherwise.
app.MapGet("/drive/v3/files/{id}", async (HttpContext ctx, string id) =>
{
    var file = GPath(id);
    if (!File.Exists(file)) return Results.Json(new { error = "notFound" }, statusCode: 404);
    await ctx.Response.SendFileAsync(file);
    return Results.Empty;
}).RequireHost("www.googleapis.com");
app.MapDelete("/drive/v3/files/{id}", (string id) =>
{
    var file = GPath(id);
    if (!File.Exists(file)) return Results.Json(new { error = "notFound" }, statusCode: 404);
    File.Delete(file);
    return Results.NoContent();
}).RequireHost("www.googleapis.com");

// ---------------- Microsoft Graph (OneDrive): item ids are the base64url of the path ----------------
string OId(string full) => IdOf(Path.GetRelativePath(Store("onedrive"), full));
string OPath(string rel) => Path.Combine(Store("onedrive"), rel.Trim('/'));
object OMeta(string full) => Directory.Exists(full)
    ? new { id = OId(full), name = Path.GetFileName(full), size = 0L, lastModifiedDateTime = Iso(Directory.GetLastWriteTimeUtc(full)), folder = new { } }
    : (object)new { id = OId(full), name = Path.GetFileName(full), size = new FileInfo(full).Length, lastModifiedDateTime = Iso(File.GetLastWriteTimeUtc(full)) };
// All children come in one response with no @odata.nextLink, where Graph pages large folders.
IResult Children(string dir) => !Directory.Exists(dir) ? Results.Json(new { error = new { code = "itemNotFound" } }, statusCode: 404)
    : Results.Json(new { value = Directory.GetFileSystemEntries(dir).Order().Select(OMeta) });

app.Map("/v1.0/me/drive/{**rest}", async (HttpContext ctx) =>
{
    var rest = ctx.Request.Path.Value!["/v1.0/me/drive/".Length..];
    var method = ctx.Request.Method;
    if (rest == "root") return Results.Json(new { id = "root", name = "root" });
    if (rest == "root/children") return Children(Store("onedrive"));
    if (rest.StartsWith("items/") && method == "DELETE")
    {
        var file = OPath(RelOf(rest[6..]));
        if (!File.Exists(file)) return Results.Json(new { error = new { code = "itemNotFound" } }, statusCode: 404);
        File.Delete(file);
        return Results.NoContent();
    }
    var m = Regex.Match(rest, @"^root:/(.+):/(content|children|createUploadSession)$");
    if (!m.Success) return Results.NotFound();
    var path = OPath(m.Groups[1].Value);
    switch (m.Groups[2].Value, method)
    {
        case ("children", "GET"): return Children(path);
        // The answer is 201 even when an existing file is overwritten; Graph answers 200 when it
        // replaces an item.
        case ("content", "PUT"): return Results.Json(OMeta(await SaveBody(ctx.Request, path)), statusCode: 201);
        case ("content", "GET"):
            if (!File.Exists(path)) return Results.Json(new { error = new { code = "itemNotFound" } }, statusCode: 404);
            await ctx.Response.SendFileAsync(path);
            return Results.Empty;
        case ("createUploadSession", "POST"):
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = path;
            return Results.Json(new { uploadUrl = "https://graph.microsoft.com/stub-upload/" + id });
    }
    return Results.StatusCode(405);
}).RequireHost("graph.microsoft.com");
app.MapPut("/stub-upload/{id}", async (HttpContext ctx, string id) =>
{
    if (!sessions.TryGetValue(id, out var target)) return Results.NotFound();
    var range = System.Net.Http.Headers.ContentRangeHeaderValue.Parse(ctx.Request.Headers.ContentRange.ToString());
    var part = Path.Combine(Store("sessions"), id);
    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
    if (range.From != have) return Results.Json(new { error = new { code = "invalidRange" } }, statusCode: 416);
    await SaveBody(ctx.Request, part, append: true);
    if (range.To + 1 < range.Length) return Results.Json(new { nextExpectedRanges = new[] { $"{range.To + 1}-" } }, statusCode: 202);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Move(part, target, true);
    sessions.TryRemove(id, out _);
    return Results.Json(OMeta(target), statusCode: 201);
}).RequireHost("graph.microsoft.com");

app.Run();

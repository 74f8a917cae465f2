// Stand-in for Google Drive and a plain token service on http://127.0.0.1:5081; it also starts the SQL Server stand-in (Tds.cs).
// Files sit in <data folder>/<Drive folder id>/. Usage: -- <data folder> <credential file to write>
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

var data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
var key = RSA.Create(2048);
var uploads = new ConcurrentDictionary<string, string>();

// A file's id is its path below the data folder, base64url-encoded.
string Id(string path) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Path.GetRelativePath(data, path)));
string? PathOf(string id)
{
    try
    {
        var path = Path.GetFullPath(Path.Combine(data, Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id))));
        return File.Exists(path) && Path.GetDirectoryName(Path.GetDirectoryName(path)) == data ? path : null;
    }
    catch (FormatException) { return null; }
}
var types = new FileExtensionContentTypeProvider();
string Mime(string path) => types.TryGetContentType(path, out var type) ? type : "application/octet-stream";

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:5081");
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
// Any POST gets a fresh token here, whatever it carries, while Google's token endpoint checks the
// signed assertion and refuses a bad one.
app.MapPost("/token", () => Results.Json(new { access_token = Guid.NewGuid().ToString("N"), expires_in = 3600, token_type = "Bearer" }));

// Only the parent and mimeType contains clauses of q are read, and any other clause is ignored;
// pageToken is a plain number offset, unlike Drive's opaque page tokens.
app.MapGet("/drive/v3/files", (string q, string fields, int? pageToken) =>
{
    // No file is ever trashed here, so "trashed = false" holds for all. Pages hold 100 files, Drive's default.
    var folder = Path.Combine(data, Regex.Match(q, @"'([^']*)' in parents").Groups[1].Value);
    var mime = Regex.Match(q, @"mimeType contains '([^']*)'").Groups[1].Value;
    var found = Directory.Exists(folder) ? Directory.GetFiles(folder).Order().Where(f => Mime(f).Contains(mime)).ToList() : [];
    var next = (pageToken ?? 0) + 100;
    var files = found.Skip(next - 100).Take(100).Select(f => new { id = Id(f) });
    return Results.Json(new { files, nextPageToken = next < found.Count && fields.Contains("nextPageToken") ? $"{next}" : null });
});

app.MapGet("/drive/v3/files/{id}", (string id, string? alt) =>
{
    if (PathOf(id) is not string path) return Results.NotFound();
    if (alt == "media") return Results.File(path, Mime(path));
    var parents = new[] { Path.GetFileName(Path.GetDirectoryName(path)) };
    return Results.Json(new { id, name = Path.GetFileName(path), parents, mimeType = Mime(path), trashed = false });
});

app.MapPost("/upload/drive/v3/files", async (HttpContext context) =>
{
    var meta = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    var folder = Directory.CreateDirectory(Path.Combine(data, meta.GetProperty("parents")[0].GetString()!)).FullName;
    var path = Path.Combine(folder, Path.GetFileName(meta.GetProperty("name").GetString()!));
    // Drive keeps files of the same name side by side under different ids, but this stub renames
    // the new file with a random prefix.
    if (File.Exists(path)) path = Path.Combine(folder, Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(path));
    var upload = Guid.NewGuid().ToString("N");
    uploads[upload] = path;
    context.Response.Headers.Location = $"http://{context.Request.Host}/upload/drive/v3/files?uploadType=resumable&upload_id={upload}";
});

app.MapPut("/upload/drive/v3/files", async (string upload_id, HttpRequest request) =>
{
    if (!uploads.TryRemove(upload_id, out var path)) return Results.NotFound();
    using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
    return Results.Json(new { id = Id(path), name = Path.GetFileName(path) });
});

Tds.Start(1433);
await app.StartAsync();
File.WriteAllText(args[1], JsonSerializer.Serialize(new
{
    type = "service_account",
    private_key = key.ExportPkcs8PrivateKeyPem(),
    private_key_id = "stand-in",
    client_email = "site@stand-in.local",
    client_id = "1",
    token_uri = "http://127.0.0.1:5081/token"
}));
await app.WaitForShutdownAsync();

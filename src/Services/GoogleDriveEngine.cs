using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PgBackup.Services;

public static class GoogleDriveEngine
{
    /// <summary>
    /// One shared client serves every call, and its 30-minute timeout covers long uploads and
    /// downloads of large backups.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    static readonly string[] BackupExts = { ".zip", ".7z", ".dump", ".sql", ".tar", ".bak", ".001" };
    const string FolderMime = "application/vnd.google-apps.folder";

    static bool IsBackupFile(string name) => BackupService.IsBackupFile(name);

    static Task<string> Token(Models.Destination d, CancellationToken ct) =>
        CloudOAuth.GetAccessTokenAsync(d, ct);

    static void Auth(HttpRequestMessage req, string token) =>
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

    static async Task<JsonDocument> SendJson(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await Http.SendAsync(req, ct);
        var txt = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Google Drive HTTP {(int)resp.StatusCode}: {Truncate(txt)}");
        return JsonDocument.Parse(txt);
    }

    /// <summary>
    /// Returns at most 400 characters, e.g. a 1,000-character body is cut to its first 400.
    /// </summary>
    static string Truncate(string s) => s.Length > 400 ? s[..400] : s;
    static string JsonEscape(string s) => JsonEncodedText.Encode(s).ToString();

    /// <summary>The remote directory path as segments, '/' or '\\' both accepted. When the
    /// remote directory is UNSET (blank or "." — the default), everything belongs in the
    /// root of the drive: backups are a flat list, exactly like the SFTP default, and a
    /// subfolder we'd create is the accidental surprise this avoids.</summary>
    static string[] Segments(Models.Destination d) =>
        (d.RemoteDirectory ?? "").Replace('\\', '/')
        .Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToArray();

    /// <summary>Walks (and optionally creates) the folder chain from root; null when a
    /// segment is missing and `create` is false.</summary>
    static async Task<string?> ResolveFolderAsync(Models.Destination d, bool create, CancellationToken ct)
    {
        var token = await Token(d, ct);
        var parent = "root";
        foreach (var seg in Segments(d))
        {
            // Single quotes in the segment are backslash-escaped so a folder name like "Bob's"
            // does not end the query string early.
            var q = $"name = '{seg.Replace("'", "\\'")}' and '{parent}' in parents and " +
                    $"mimeType = '{FolderMime}' and trashed = false";
            var url = "https://www.googleapis.com/drive/v3/files?spaces=drive&fields=files(id,name)&q=" + Uri.EscapeDataString(q);
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                Auth(req, token);
                using var doc = await SendJson(req, ct);
                var files = doc.RootElement.GetProperty("files");
                if (files.GetArrayLength() > 0)
                    parent = files[0].GetProperty("id").GetString() ?? parent;
                else if (create)
                    parent = await CreateFolderAsync(token, seg, parent, ct);
                else
                    return null;
            }
        }
        return parent;
    }

    static async Task<string> CreateFolderAsync(string token, string name, string parent, CancellationToken ct)
    {
        // The name is JSON-escaped so that quotes or backslashes in a folder name keep the
        // metadata valid.
        var meta = $"{{\"name\":\"{JsonEscape(name)}\",\"mimeType\":\"{FolderMime}\",\"parents\":[\"{parent}\"]}}";
        using var req = new HttpRequestMessage(HttpMethod.Post,
            "https://www.googleapis.com/drive/v3/files?fields=id")
        {
            Content = new StringContent(meta, Encoding.UTF8, "application/json")
        };
        Auth(req, token);
        using var doc = await SendJson(req, ct);
        return doc.RootElement.GetProperty("id").GetString()
               ?? throw new Exception("Drive: folder create returned no id.");
    }

    /// <summary>OAuth + folder resolution (creating the folder when it does not exist,
    /// so the destination is ready for the first upload). No file is written.</summary>
    public static async Task<(bool ok, string message)> TestAsync(Models.Destination d, CancellationToken ct = default)
    {
        try
        {
            var token = await Token(d, ct);
            using (var req = new HttpRequestMessage(HttpMethod.Get,
                       "https://www.googleapis.com/drive/v3/about?fields=user"))
            {
                Auth(req, token);
                // The about call is made only to prove the token is accepted; its body is
                // discarded.
                using var _ = await SendJson(req, ct);
            }
            // Passing create true makes the test build the folder chain, so the destination is
            // ready for the first upload.
            await ResolveFolderAsync(d, true, ct);
            return (true, Lang.SftpOkMsg);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return (false, ErrorText.Localize(ex.Message));
        }
    }

    /// <summary>An existing file is found by a name query inside the resolved folder.</summary>
    static async Task<string?> FindFileIdAsync(Models.Destination d, string folderId, string name, CancellationToken ct)
    {
        var token = await Token(d, ct);
        var q = $"name = '{name.Replace("'", "\\'")}' and '{folderId}' in parents and trashed = false";
        var url = "https://www.googleapis.com/drive/v3/files?spaces=drive&fields=files(id)&q=" + Uri.EscapeDataString(q);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        Auth(req, token);
        using var doc = await SendJson(req, ct);
        var files = doc.RootElement.GetProperty("files");
        // When several files share the name, the first id returned is used.
        return files.GetArrayLength() > 0 ? files[0].GetProperty("id").GetString() : null;
    }

    public static async Task<long> UploadAsync(Models.Destination d, string localPath, CancellationToken ct = default)
    {
        var token = await Token(d, ct);
        var fileName = Path.GetFileName(localPath);
        // Blank or "." remote directories yield no segments, so the walk returns "root" and the
        // backup lands in the drive root.
        var folderId = await ResolveFolderAsync(d, true, ct) ?? "root";
        // Re-upload over an existing same-named file (keeps its share link and history).
        var existingId = await FindFileIdAsync(d, folderId, fileName, ct);
        // multipart/related: JSON metadata part, then the raw file part, streamed from disk so a
        // backup of any size is sent without being held in memory. The metadata part
        // is only the NAME — the folder came from ResolveFolderAsync above, so a configured
        // remote directory lands already created, never as a bare top-level file.
        const string boundary = "solnelor_boundary_8f3c1a";
        // A new file gets its parent folder in the metadata; a PATCH over an existing id sends
        // only the name, because the file already sits in that folder.
        var meta = existingId == null
            ? $"{{\"name\":\"{JsonEscape(fileName)}\",\"parents\":[\"{folderId}\"]}}"
            : $"{{\"name\":\"{JsonEscape(fileName)}\"}}";
        await using var file = File.OpenRead(localPath);
        var filePart = new StreamContent(file);
        filePart.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        var url = existingId == null
            ? "https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id,size"
            : "https://www.googleapis.com/upload/drive/v3/files/" + existingId + "?uploadType=multipart&fields=id,size";
        using var content = new MultipartContent("related", boundary)
        {
            new StringContent(meta, Encoding.UTF8, "application/json"), filePart
        };
        using var req = new HttpRequestMessage(existingId == null ? HttpMethod.Post : HttpMethod.Patch, url)
        {
            Content = content
        };
        Auth(req, token);
        using var doc = await SendJson(req, ct);
        // Drive returns size as a JSON string, so it is parsed; when it is absent the local byte
        // count is returned instead.
        if (doc.RootElement.TryGetProperty("size", out var s) && long.TryParse(s.GetString(), out var parsed))
            return parsed;
        return file.Length;
    }

    /// <summary>The restore download endpoint: fetch an existing backup file by
    /// name into a local file (streamed — these are large). A missing file is
    /// false, not a throw.</summary>
    public static async Task<bool> DownloadByNameAsync(Models.Destination d, string fileName,
        string localPath, CancellationToken ct = default)
    {
        var token = await Token(d, ct);
        // The lookup runs with create false so that a restore never creates folders; a missing
        // folder or file gives false.
        var folderId = await ResolveFolderAsync(d, false, ct);
        if (folderId == null) return false;
        var fileId = await FindFileIdAsync(d, folderId, fileName, ct);
        if (fileId == null) return false;
        using var req = new HttpRequestMessage(HttpMethod.Get,
            "https://www.googleapis.com/drive/v3/files/" + fileId + "?alt=media");
        Auth(req, token);
        // Reading only the headers first lets the body stream straight to disk instead of being
        // buffered in memory.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // This 404 covers a file deleted between the lookup and the download, and is treated the
        // same as not found.
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Google Drive HTTP {(int)resp.StatusCode}.");
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(localPath);
        await src.CopyToAsync(dst, ct);
        return true;
    }

    public static async Task<List<BackupService.SftpFileInfo>> ListFilesAsync(Models.Destination d, CancellationToken ct = default)
    {
        var list = new List<BackupService.SftpFileInfo>();
        var token = await Token(d, ct);
        var folderId = await ResolveFolderAsync(d, create: false, ct);
        if (folderId is null) return list;
        string? page = null;
        do
        {
            // This lists everything in the folder; IsBackupFile filters the names afterwards.
            var q = $"'{folderId}' in parents and trashed = false";
            var url = "https://www.googleapis.com/drive/v3/files?spaces=drive" +
                      "&fields=nextPageToken,files(id,name,size,modifiedTime)&pageSize=1000" +
                      "&q=" + Uri.EscapeDataString(q) +
                      (page != null ? "&pageToken=" + Uri.EscapeDataString(page) : "");
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            Auth(req, token);
            using var doc = await SendJson(req, ct);
            var root = doc.RootElement;
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var fname = f.GetProperty("name").GetString() ?? "";
                if (!IsBackupFile(fname)) continue;
                var size = f.TryGetProperty("size", out var sz) && long.TryParse(sz.GetString(), out var n) ? n : 0L;
                var modified = f.TryGetProperty("modifiedTime", out var m) && DateTime.TryParse(
                    m.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
                    ? t.ToLocalTime() : DateTime.MinValue;
                var id = f.GetProperty("id").GetString() ?? "";
                list.Add(new BackupService.SftpFileInfo(fname, id, size, modified));
            }
            // The loop ends when nextPageToken is missing or empty, so every page of 1000 files is
            // read.
            page = root.TryGetProperty("nextPageToken", out var npt) ? npt.GetString() : null;
        } while (!string.IsNullOrEmpty(page));
        // The newest backups come first; undated files sort last.
        return list.OrderByDescending(x => x.Modified).ToList();
    }

    /// <summary>Retention cleanup: delete drive files older than cutoff. Drive needs
    /// the file id, so the same listing endpoint that powers restore serves cleanup.</summary>
    public static async Task<int> CleanupAsync(Models.Destination d, DateTime cutoff, CancellationToken ct = default)
    {
        int removed = 0;
        var token = await Token(d, ct);
        foreach (var f in await ListFilesAsync(d, ct))
        {
            // Files whose modifiedTime could not be parsed carry DateTime.MinValue and so always
            // fall before the cutoff and get deleted.
            if (f.Modified >= cutoff) continue;
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                "https://www.googleapis.com/drive/v3/files/" + f.FullName);
            Auth(req, token);
            using var resp = await Http.SendAsync(req, ct);
            // A 404 counts as removed, so a file already gone since the listing does not abort the
            // rest of the cleanup.
            if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
            {
                var txt = await resp.Content.ReadAsStringAsync(ct);
                throw new Exception($"Google Drive HTTP {(int)resp.StatusCode}: {Truncate(txt)}");
            }
            removed++;
        }
        return removed;
    }
}

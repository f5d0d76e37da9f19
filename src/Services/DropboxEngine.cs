/*
 * Connects backup destinations to Dropbox: it checks credentials, uploads backup files, downloads
 * one by name, lists the backup files in the configured folder, and deletes old ones. Every
 * operation gets a bearer token from CloudOAuth and sends it through the one shared HttpClient.
 * RPC endpoints take their arguments as a JSON body, while content endpoints take them as JSON in
 * the Dropbox-API-Arg header, escaped to ASCII. CleanupAsync deletes only what ListFilesAsync
 * returns, so the backup-name filter also limits what can be removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PgBackup.Models;

namespace PgBackup.Services
{
    public static class DropboxEngine
    {
        private static readonly string[] BackupExts = { ".zip", ".7z", ".dump", ".sql", ".tar", ".bak", ".001" };

        // Shared instance so HttpClient isn't re-created per call (port exhaustion)
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        // Files of this size or larger use Dropbox upload sessions
        private const long ChunkThreshold = 150L * 1024 * 1024; // 150 MB
        /// <summary>
        /// The session upload reuses one buffer of this size. For example, a 200 MB file is sent as
        /// 25 chunks: the start request carries chunk 1, 23 append requests follow, and the finish
        /// request carries chunk 25.
        /// </summary>
        private const int ChunkSize = 8 * 1024 * 1024;          // 8 MB per chunk

        // Same filter as BackupService.IsBackupFile — never touch user files.
        // Dropbox is a free-form store, so we can't assume everything in the folder is ours.
        private static bool IsBackupFile(string name) => BackupService.IsBackupFile(name);

        // Build canonical remote folder, e.g. /folder (Dropbox uses forward slashes).
        private static string Folder(Destination d)
        {
            // Trims whitespace, turns backslashes into slashes, then strips outer slashes. For
            // example, " \backups\daily\ " becomes "backups/daily" and is returned as
            // "/backups/daily". A null or blank directory yields "", which is how Dropbox refers
            // to the root folder, and RemotePath then gives "/file.zip".
            var f = (d.RemoteDirectory ?? "").Trim().Replace('\\', '/').Trim('/');
            return f.Length == 0 ? "" : "/" + f;
        }

        // Dropbox API 2 requires a leading "/" on paths, e.g. "/folder/file.zip" or "/file.zip".
        private static string RemotePath(Destination d, string fileName) => Folder(d) + "/" + fileName.TrimStart('/');

        // ---------------- shared Dropbox API helpers ----------------

        private static async Task<HttpRequestMessage> AuthedRpc(Destination d, string url, string jsonBody, CancellationToken ct)
        {
            // A token is fetched for each request rather than cached here, so each call gets
            // whatever CloudOAuth currently returns.
            var token = await CloudOAuth.GetAccessTokenAsync(d, ct);
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            // The caller owns the request and disposes it with its own using.
            return req;
        }

        private static async Task EnsureSuccess(HttpResponseMessage resp, CancellationToken ct)
        {
            if (resp.IsSuccessStatusCode) return;
            // The error body is read only on failure, so Dropbox's own error text reaches the
            // exception message.
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new Exception($"Dropbox HTTP {(int)resp.StatusCode}: {Truncate(body)}");
        }

        /// <summary>
        /// Caps error bodies at 400 characters so that long responses don't flood the message shown
        /// to the user.
        /// </summary>
        private static string Truncate(string s) => s.Length <= 400 ? s : s[..400];

        /// <summary>Escape a string for use inside JSON.</summary>
        private static string JsonEscape(string s) => JsonEncodedText.Encode(s).ToString();

        /// <summary>
        /// HTTP header values are restricted to ISO-8859-1, but the `Dropbox-API-Arg` JSON carries
        /// the remote path, which may contain non-ASCII characters. We JSON-unicode-escape
        /// every non-ASCII char so the header stays ASCII.
        /// </summary>
        private static string AsciiArg(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch <= 127) sb.Append(ch);
                else sb.Append("\\u").Append(((int)ch).ToString("x4"));
            }
            return sb.ToString();
        }

        // ---------------- public API (mirrors FtpEngine) ----------------

        /// <summary>Returns (true, message) on success; on failure the message carries the real Dropbox error.</summary>
        public static async Task<(bool ok, string message)> TestAsync(Destination d, CancellationToken ct = default)
        {
            // The literal "null" is the body because this endpoint takes no arguments.
            // Cancellation is rethrown, and every other failure becomes (false, localized
            // message).
            try
            {
                using var req = await AuthedRpc(d, "https://api.dropboxapi.com/2/users/get_current_account", "null", ct);
                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                return (true, Lang.SftpOkMsg);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return (false, ErrorText.Localize(ex.Message));
            }
        }

        /// <summary>
        /// Returns the size that Dropbox reports for the stored file, or -1 if the response can't
        /// be read. Files under 150 MB go in one request; a file of exactly 150 MB or more uses an
        /// upload session.
        /// </summary>
        public static async Task<long> UploadAsync(Destination d, string localPath, CancellationToken ct = default)
        {
            var fileName = Path.GetFileName(localPath);
            var remote = RemotePath(d, fileName);
            var fileLen = new FileInfo(localPath).Length;
            if (fileLen < ChunkThreshold) return await UploadSmallAsync(d, localPath, remote, ct);
            return await UploadSessionAsync(d, localPath, remote, fileLen, ct);
        }

        private static async Task<long> UploadSmallAsync(Destination d, string localPath, string remote, CancellationToken ct)
        {
            var token = await CloudOAuth.GetAccessTokenAsync(d, ct);
            // Overwrite mode replaces a file of the same name in the folder, so re-uploading a
            // backup doesn't fail on conflict.
            var arg = "{\"path\":\"" + JsonEscape(remote) + "\",\"mode\":\"overwrite\",\"mute\":true}";
            using var fs = File.OpenRead(localPath);
            // StreamContent sends the file straight from the open stream. The stream stays open
            // until the response has been received, because the using declarations dispose at the
            // end of the method.
            using var content = new StreamContent(fs);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/upload")
            {
                Content = content
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // TryAddWithoutValidation keeps the header parser from rejecting the JSON value;
            // AsciiArg keeps that value within the characters a header allows.
            req.Headers.TryAddWithoutValidation("Dropbox-API-Arg", AsciiArg(arg));

            using var resp = await Http.SendAsync(req, ct);
            await EnsureSuccess(resp, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            return ReadSize(body);
        }

        private static async Task<long> UploadSessionAsync(Destination d, string localPath, string remote, long total, CancellationToken ct)
        {
            var token = await CloudOAuth.GetAccessTokenAsync(d, ct);
            using var fs = File.OpenRead(localPath);
            // One buffer is reused for every chunk, so memory use stays at ChunkSize whatever the
            // file size.
            var buffer = new byte[ChunkSize];

            // start — the first chunk's bytes go with the start request
            var first = await ReadFull(fs, buffer, ct);
            string sessionId;
            using (var req = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/upload_session/start")
            {
                Content = new ByteArrayContent(buffer, 0, first)
            })
            {
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The start request names no path, so its fixed argument needs no escaping.
                req.Headers.TryAddWithoutValidation("Dropbox-API-Arg", "{\"close\":false}");

                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // The session id ties every later append and the finish request to this upload.
                sessionId = doc.RootElement.GetProperty("session_id").GetString() ?? "";
            }

            // Offset counts the bytes Dropbox has already received, and each cursor must report
            // it. After the start request it equals the first chunk's length, for example 8388608.
            long offset = first;
            while (offset < total)
            {
                ct.ThrowIfCancellationRequested();
                var read = await ReadFull(fs, buffer, ct);
                if (read == 0) break; // shouldn't happen, but avoid infinite loop on weird stream

                // The last chunk is recognised from the byte count, not from end of stream. In the
                // 200 MB example, when offset is 192 MB and 8 MB is read, the sum reaches the
                // total, so that chunk goes to finish.
                var last = offset + read >= total;
                var endpoint = last
                    ? "https://content.dropboxapi.com/2/files/upload_session/finish"
                    : "https://content.dropboxapi.com/2/files/upload_session/append_v2";
                // Only finish carries the commit with the target path and overwrite mode; appends
                // just advance the cursor and keep the session open.
                var arg = last
                    ? $"{{\"cursor\":{{\"session_id\":\"{JsonEscape(sessionId)}\",\"offset\":{offset}}},\"commit\":{{\"path\":\"{JsonEscape(remote)}\",\"mode\":\"overwrite\",\"mute\":true}}}}"
                    : $"{{\"cursor\":{{\"session_id\":\"{JsonEscape(sessionId)}\",\"offset\":{offset}}},\"close\":false}}";

                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new ByteArrayContent(buffer, 0, read)
                };
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("Dropbox-API-Arg", AsciiArg(arg));

                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                // Offset is advanced only after the request succeeds, because a failure throws
                // before the cursor would move.
                offset += read;

                if (last)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct);
                    return ReadSize(body);
                }
            }

            return total;
        }

        /// <summary>Read up to buf.Length bytes, looping until buf is full or the stream ends.</summary>
        private static async Task<int> ReadFull(Stream s, byte[] buf, CancellationToken ct)
        {
            // ReadAsync may return fewer bytes than asked. Looping fills every chunk except the
            // final one to exactly ChunkSize, and a short count always means the stream has ended.
            int total = 0;
            while (total < buf.Length)
            {
                int n = await s.ReadAsync(buf.AsMemory(total, buf.Length - total), ct);
                if (n == 0) break;
                total += n;
            }
            return total;
        }

        /// <summary>
        /// Returns -1 when the body isn't JSON or has no integer "size"; parse errors are swallowed
        /// because the upload has already succeeded.
        /// </summary>
        private static long ReadSize(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n))
                    return n;
            }
            catch { /* best-effort */ }
            return -1;
        }

        /// <summary>Download a specific file (by name, in the configured remote folder) to <paramref name="localPath"/>.</summary>
        public static async Task<bool> DownloadByNameAsync(Destination d, string fileName, string localPath, CancellationToken ct = default)
        {
            var token = await CloudOAuth.GetAccessTokenAsync(d, ct);

            var remote = RemotePath(d, fileName);
            var arg = "{\"path\":\"" + JsonEscape(remote) + "\"}";
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://content.dropboxapi.com/2/files/download");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("Dropbox-API-Arg", AsciiArg(arg));

            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first, which matters for large backups.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Dropbox reports a missing path as 409, so 409 and 404 both mean "no such file" and
            // return false rather than throwing.
            if (resp.StatusCode == HttpStatusCode.Conflict || resp.StatusCode == HttpStatusCode.NotFound) return false;
            await EnsureSuccess(resp, ct);

            using var src = await resp.Content.ReadAsStreamAsync(ct);
            // The local file is created, or truncated if it exists, only after the status check,
            // so a failed request doesn't leave an empty file.
            using var dst = File.Create(localPath);
            await src.CopyToAsync(dst, ct);
            return true;
        }

        /// <summary>
        /// Pages through list_folder: the first request sends the folder path, and later ones send
        /// only the cursor to the continue endpoint.
        /// </summary>
        public static async Task<List<BackupService.SftpFileInfo>> ListFilesAsync(Destination d, CancellationToken ct = default)
        {
            var list = new List<BackupService.SftpFileInfo>();
            var folder = Folder(d);
            var body = "{\"path\":\"" + JsonEscape(folder) + "\",\"recursive\":false}";
            var url = "https://api.dropboxapi.com/2/files/list_folder";

            while (true)
            {
                using var req = await AuthedRpc(d, url, body, ct);
                using var resp = await Http.SendAsync(req, ct);
                // A 409 stops the listing and returns the entries gathered so far. On the first
                // page that means an empty list for a folder that doesn't exist.
                if (resp.StatusCode == HttpStatusCode.Conflict) break; // folder doesn't exist yet → no files
                await EnsureSuccess(resp, ct);

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;

                foreach (var e in root.GetProperty("entries").EnumerateArray())
                {
                    // Folder entries and any other non-file tags are skipped.
                    if (!e.TryGetProperty(".tag", out var tag) || tag.GetString() != "file") continue;
                    var name = e.GetProperty("name").GetString() ?? "";
                    if (!IsBackupFile(name)) continue;
                    // A missing size is reported as 0.
                    var size = e.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0L;
                    // Parsed as UTC and converted to local time. A missing or unparseable
                    // timestamp gives DateTime.MinValue, which sorts last and counts as older than
                    // any later cutoff.
                    var modified = e.TryGetProperty("server_modified", out var mo) &&
                                   DateTime.TryParse(mo.GetString(), null, DateTimeStyles.AdjustToUniversal, out var md)
                                   ? md.ToLocalTime() : DateTime.MinValue;
                    // FullName is the full Dropbox path used for deletion; falls back to the bare name.
                    var fullPath = e.TryGetProperty("path_display", out var pp) ? (pp.GetString() ?? name) : name;
                    list.Add(new BackupService.SftpFileInfo(name, fullPath, size, modified));
                }

                // The cursor from each page must be sent back to get the next page; the loop ends
                // when has_more is false or absent.
                if (root.TryGetProperty("has_more", out var more) && more.GetBoolean())
                {
                    var cursor = root.GetProperty("cursor").GetString() ?? "";
                    body = "{\"cursor\":\"" + JsonEscape(cursor) + "\"}";
                    url = "https://api.dropboxapi.com/2/files/list_folder/continue";
                    continue;
                }
                break;
            }

            // Sorted newest first.
            return list.OrderByDescending(x => x.Modified).ToList();
        }

        /// <summary>
        /// Deletes each listed backup whose local-time Modified is before the cutoff and returns
        /// the count. The first failed delete throws, so later files are not attempted and the
        /// count is not returned.
        /// </summary>
        public static async Task<int> CleanupAsync(Destination d, DateTime cutoff, CancellationToken ct = default)
        {
            int removed = 0;
            var files = await ListFilesAsync(d, ct);
            foreach (var f in files)
            {
                if (f.Modified >= cutoff) continue;
                // The full path from path_display is used, so the delete targets the entry that
                // was listed; it falls back to the bare name only when that path was absent.
                var body = "{\"path\":\"" + JsonEscape(f.FullName) + "\"}";
                using var req = await AuthedRpc(d, "https://api.dropboxapi.com/2/files/delete_v2", body, ct);
                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                removed++;
            }
            return removed;
        }
    }
}

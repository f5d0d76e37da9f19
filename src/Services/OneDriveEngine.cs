/*
 * Uses the Microsoft Graph drive API to copy backup files to and from a OneDrive folder, list them
 * and delete old ones. Every public call first gets a bearer token from CloudOAuth and builds item
 * URLs from the destination's RemoteDirectory. Uploads under 4 MB go as one PUT, while larger
 * files open an upload session and send fixed-size chunks in file order. Listing pages through the
 * folder's children, and CleanupAsync reuses that list to delete items older than a cutoff by
 * their item id. Non-success responses become exceptions carrying the HTTP status and up to 400
 * characters of the body.
 */
using System;
using System.Collections.Generic;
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
    public static class OneDriveEngine
    {
        private const string GraphBase = "https://graph.microsoft.com/v1.0/me/drive";
        /// <summary>
        /// 4L &lt;&lt; 20 is 4,194,304 bytes; a file of exactly that size already takes the session
        /// path, because UploadAsync tests with a strict less-than.
        /// </summary>
        private const long SessionThreshold = 4L << 20;   // >=4 MB → upload session
        /// <summary>
        /// 5 &lt;&lt; 20 is 5,242,880 bytes, which is 16 × 327,680 (320 KiB), so every chunk except
        /// the last keeps that multiple.
        /// </summary>
        private const int ChunkSize = 5 << 20;            // 5 MB (graph: multiple of 320 KiB)

        private static readonly string[] BackupExts = { ".zip", ".7z", ".dump", ".sql", ".tar", ".bak", ".001" };
        /// <summary>
        /// One client shared by all calls; each request may run up to 30 minutes, which leaves room
        /// for slow chunk uploads and downloads.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        private static bool IsBackupFile(string name) => BackupService.IsBackupFile(name);

        private static async Task<string> Token(Destination d, CancellationToken ct) =>
            await CloudOAuth.GetAccessTokenAsync(d, ct);

        private static void Auth(HttpRequestMessage req, string token) =>
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        /// <summary>
        /// Normalizes the folder to forward slashes with no leading or trailing slash, e.g.
        /// "\\backups\\db\\" becomes "backups/db"; null or empty means the drive root.
        /// </summary>
        private static string Folder(Destination d) =>
            (d.RemoteDirectory ?? "").Replace('\\', '/').Trim('/');

        /// <summary>
        /// Escapes each segment on its own so the slashes stay literal, e.g. "my dir/a b.zip"
        /// becomes "my%20dir/a%20b.zip"; empty segments from "//" are dropped.
        /// </summary>
        private static string EncodePath(string path) =>
            string.Join("/", path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

        // Remote drive path → /content endpoint
        private static string ItemContentUrl(Destination d, string fileName)
        {
            string f = Folder(d);
            string p = f.Length == 0 ? fileName : f + "/" + fileName;
            // Builds the path-addressed form root:/{path}:/content, which the small upload PUTs to
            // and the download GETs from.
            return GraphBase + "/root:/" + EncodePath(p) + ":/content";
        }

        /// <summary>
        /// Keeps error messages short when the server returns a large body.
        /// </summary>
        private static string Truncate(string s) => s.Length <= 400 ? s : s.Substring(0, 400);
        private static string JsonEscape(string s) => JsonEncodedText.Encode(s).ToString();

        private static async Task EnsureSuccess(HttpResponseMessage resp, CancellationToken ct)
        {
            if (resp.IsSuccessStatusCode) return;
            string body = await resp.Content.ReadAsStringAsync(ct);
            // The resulting message is what TestAsync localizes and what callers of the other
            // methods see on failure.
            throw new Exception($"OneDrive HTTP {(int)resp.StatusCode}: {Truncate(body)}");
        }

        // ---------------- Test ----------------
        public static async Task<(bool Ok, string Message)> TestAsync(Destination d, CancellationToken ct = default)
        {
            // Reads the drive root as a cheap check that the token works and the drive is
            // reachable.
            try
            {
                string token = await Token(d, ct);
                using var req = new HttpRequestMessage(HttpMethod.Get, GraphBase + "/root");
                Auth(req, token);
                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                return (true, Lang.SftpOkMsg);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return (false, ErrorText.Localize(ex.Message)); }
        }

        // ---------------- Upload ----------------
        public static async Task<long> UploadAsync(Destination d, string localPath, CancellationToken ct = default)
        {
            string fileName = Path.GetFileName(localPath);
            long total = new FileInfo(localPath).Length;

            // Picks the upload path by size, e.g. a 3 MB file takes the single PUT and a 12 MB
            // file takes the upload session.
            return total < SessionThreshold
                ? await UploadSmallAsync(d, localPath, fileName, ct)
                : await UploadSessionAsync(d, localPath, fileName, total, ct);
        }

        // Small: single PUT → returns the final size
        private static async Task<long> UploadSmallAsync(Destination d, string localPath, string fileName, CancellationToken ct)
        {
            string token = await Token(d, ct);
            await using var fs = File.OpenRead(localPath);
            using var content = new StreamContent(fs);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var req = new HttpRequestMessage(HttpMethod.Put, ItemContentUrl(d, fileName)) { Content = content };
            Auth(req, token);
            using var resp = await Http.SendAsync(req, ct);
            await EnsureSuccess(resp, ct);
            string json = await resp.Content.ReadAsStringAsync(ct);
            // Prefers the size the server reports for the stored item and falls back to the local
            // file length if the JSON has none.
            return ReadSize(json, new FileInfo(localPath).Length);
        }

        private static async Task<long> UploadSessionAsync(Destination d, string localPath, string fileName, long total, CancellationToken ct)
        {
            string token = await Token(d, ct);
            string folder = Folder(d);
            string remotePath = folder.Length == 0 ? fileName : folder + "/" + fileName;
            string sessionUrl = GraphBase + "/root:/" + EncodePath(remotePath) + ":/createUploadSession";

            // Asks the session to replace an existing item of the same name instead of failing or
            // renaming.
            string body = "{\"item\":{\"@microsoft.graph.conflictBehavior\":\"replace\"}}";
            string uploadUrl;
            using (var req = new HttpRequestMessage(HttpMethod.Post, sessionUrl))
            {
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                Auth(req, token);
                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // A success response without uploadUrl cannot be used for chunks, so it is turned
                // into an error here.
                uploadUrl = doc.RootElement.GetProperty("uploadUrl").GetString()
                    ?? throw new Exception("OneDrive: no uploadUrl.");
            }

            await using var fs = File.OpenRead(localPath);
            byte[] buffer = new byte[ChunkSize];
            long offset = 0;
            long resultSize = total;
            while (offset < total)
            {
                ct.ThrowIfCancellationRequested();
                // ReadFull fills the whole buffer unless the file ends, so only the final chunk
                // may be shorter than ChunkSize.
                int n = await ReadFull(fs, buffer, ct);
                // Stops if the file returns fewer bytes than its length measured earlier, instead
                // of sending an empty chunk.
                if (n == 0) break;
                long end = offset + n - 1;

                using var content = new ByteArrayContent(buffer, 0, n);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // For a 12,000,000-byte file the ranges are 0-5242879, 5242880-10485759 and
                // 10485760-11999999, each over total 12000000.
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, end, total);

                using var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
                // Chunk PUTs go to the session's uploadUrl without the bearer header that Auth
                // sets on the other requests.
                using var resp = await Http.SendAsync(req, ct);
                await EnsureSuccess(resp, ct);
                // Only the response that completes the item returns 200 or 201 with the item JSON;
                // earlier chunk responses are not parsed, so resultSize stays at total unless this
                // runs.
                if (resp.StatusCode == HttpStatusCode.Created || resp.StatusCode == HttpStatusCode.OK)
                {
                    string json = await resp.Content.ReadAsStringAsync(ct);
                    resultSize = ReadSize(json, total);
                }
                offset += n;
            }
            return resultSize;
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than asked; returns less than
        /// the buffer length only at end of stream, and 0 when nothing is left.
        /// </summary>
        private static async Task<int> ReadFull(Stream s, byte[] buf, CancellationToken ct)
        {
            int total = 0;
            while (total < buf.Length)
            {
                int n = await s.ReadAsync(buf.AsMemory(total, buf.Length - total), ct);
                if (n == 0) break;
                total += n;
            }
            return total;
        }

        private static long ReadSize(string json, long fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Missing, non-numeric or unparsable size, including invalid JSON, all yield the
                // fallback instead of an exception.
                return doc.RootElement.TryGetProperty("size", out var el) && el.TryGetInt64(out long v) ? v : fallback;
            }
            catch { return fallback; }
        }

        // ---------------- Download (selective, by name) ----------------
        public static async Task<bool> DownloadByNameAsync(Destination d, string fileName, string localPath, CancellationToken ct = default)
        {
            string token = await Token(d, ct);
            using var req = new HttpRequestMessage(HttpMethod.Get, ItemContentUrl(d, fileName));
            Auth(req, token);
            // ResponseHeadersRead lets the body stream straight into the file instead of being
            // buffered in memory first.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // A missing remote file is reported as false, not as an error; other failures still
            // throw through EnsureSuccess.
            if (resp.StatusCode == HttpStatusCode.NotFound) return false;
            await EnsureSuccess(resp, ct);
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // File.Create overwrites any existing local file at this path.
            await using var dst = File.Create(localPath);
            await src.CopyToAsync(dst, ct);
            return true;
        }

        // ---------------- List / Cleanup ----------------
        // Graph folder listing has no file-only filter → walk $top=200 + nextLink,
        // only keep non-folder items with backup extensions.
        public static async Task<List<BackupService.SftpFileInfo>> ListFilesAsync(Destination d, CancellationToken ct = default)
        {
            var all = new List<BackupService.SftpFileInfo>();
            string token = await Token(d, ct);
            string folder = Folder(d);
            string next = folder.Length == 0
                ? GraphBase + "/root/children?$top=200"
                : GraphBase + "/root:/" + EncodePath(folder) + ":/children?$top=200";

            while (!string.IsNullOrEmpty(next))
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, next);
                Auth(req, token);
                using var resp = await Http.SendAsync(req, ct);
                // A missing folder ends the walk with whatever was gathered so far, so an absent
                // folder gives an empty list.
                if (resp.StatusCode == HttpStatusCode.NotFound) return all;
                await EnsureSuccess(resp, ct);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;
                foreach (var it in root.GetProperty("value").EnumerateArray())
                {
                    if (it.TryGetProperty("folder", out _)) continue; // skip folders
                    string fname = it.GetProperty("name").GetString() ?? "";
                    if (!IsBackupFile(fname)) continue;

                    // Items without a readable size are listed with length 0.
                    long len = it.TryGetProperty("size", out var szEl) && szEl.TryGetInt64(out long s) ? s : 0;
                    // The parsed time is kept in UTC and then shown in local time; items without a
                    // parsable timestamp get DateTime.MinValue.
                    DateTime upd = it.TryGetProperty("lastModifiedDateTime", out var mEl)
                                   && DateTime.TryParse(mEl.GetString(), null,          // Graph always sends UTC (Z)
                                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt)
                        ? dt.ToLocalTime() : DateTime.MinValue;
                    // Use the item id as the remote identity (unique even for same-named files in different folders)
                    string remoteRef = it.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? fname) : fname;
                    all.Add(new BackupService.SftpFileInfo(fname, remoteRef, len, upd));
                }
                // The next page URL comes back complete from the server and is used as is; the
                // loop ends when a page has no nextLink.
                next = root.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
            }
            // Newest first, by the local modification time.
            return all.OrderByDescending(x => x.Modified).ToList();
        }

        public static async Task<int> CleanupAsync(Destination d, DateTime cutoff, CancellationToken ct = default)
        {
            int removed = 0;
            string token = await Token(d, ct);
            // Works only on what ListFilesAsync returns, so folders and files failing IsBackupFile
            // are never deleted.
            var files = await ListFilesAsync(d, ct);
            foreach (var m in files)
            {
                // Keeps items modified at or after the cutoff; items with DateTime.MinValue fall
                // before any cutoff and are removed.
                if (m.Modified >= cutoff) continue;
                // Deletes by item id through /items/ instead of by path.
                using var req = new HttpRequestMessage(HttpMethod.Delete, GraphBase + "/items/" + m.FullName);
                Auth(req, token);
                using var resp = await Http.SendAsync(req, ct);
                // A 404 means the item is already gone and still counts toward removed; any other
                // failure throws and stops the remaining deletions.
                if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
                    await EnsureSuccess(resp, ct);
                removed++;
            }
            return removed;
        }
    }
}

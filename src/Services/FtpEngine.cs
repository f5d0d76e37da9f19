/*
 * Uploads backup files to an FTP or FTPS server, reads them back, lists them and prunes old ones.
 * Each public method builds its own client from the destination settings, connects, does one job
 * and disconnects, so no connection is shared between calls. The remote paths all come from the
 * destination's directory with backslashes turned into forward slashes. Listing and cleanup keep
 * only plain files whose lower-cased names BackupService accepts as backups. The connection test
 * turns errors into a result tuple, while the other methods let them propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using PgBackup.Models;

namespace PgBackup.Services;

/// <summary>FTP / FTPS backup destination, implemented with the pure-.NET FluentFTP library.</summary>
public static class FtpEngine
{
    /// <summary>Builds a configured FluentFTP client for the destination.</summary>
    private static AsyncFtpClient Build(Destination d)
    {
        // A port of zero or below falls back to the standard FTP port 21, and a null password is
        // sent as an empty string.
        var c = new AsyncFtpClient(d.Host, d.Username, d.Password ?? "", d.Port > 0 ? d.Port : 21, null, null);
        // Only the Ftps protocol value gets explicit TLS; any other value connects unencrypted.
        c.Config.EncryptionMode = d.Protocol == FtpProtocol.Ftps ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        c.Config.ValidateAnyCertificate = false;         // the server certificate must be trusted by the system
        c.Config.ConnectTimeout = 20000;
        c.Config.DataConnectionType = d.FtpDataMode switch
        {
            1 => FtpDataConnectionType.PASVEX,           // passive, connecting to the control connection's host
            2 => FtpDataConnectionType.AutoActive,
            _ => FtpDataConnectionType.PASV              // classic passive
        };
        if (d.FtpKeepAlive)
        {
            c.Config.SocketKeepAlive = true;
            c.Config.Noop = true;
            // The interval is floored at 100, so a configured value of 0 or 30 both become 100.
            c.Config.NoopInterval = Math.Max(100, d.FtpKeepAliveMs);
        }
        if (d.FtpMaxSpeedKB > 0)
        {
            // The same limit applies in both directions; zero or a negative value leaves the
            // library's default in place.
            c.Config.UploadRateLimit = (uint)d.FtpMaxSpeedKB;
            c.Config.DownloadRateLimit = (uint)d.FtpMaxSpeedKB;
        }
        return c;
    }

    /// <summary>
    /// A null directory becomes empty, and " \backups\daily " becomes "/backups/daily" after
    /// trimming and slash conversion.
    /// </summary>
    private static string Dir(Destination d) => (d.RemoteDirectory ?? "").Trim().Replace('\\', '/');
    /// <summary>
    /// Any trailing slash is dropped before one is added, so "/backups/" and "a.gz" give
    /// "/backups/a.gz", and an empty directory gives "/a.gz".
    /// </summary>
    internal static string RemotePath(Destination d, string fileName)
        => Dir(d).TrimEnd('/') + "/" + fileName;

    /// <summary>Connects, creates the directory if needed, and verifies we can write a probe file.</summary>
    public static async Task<(bool ok, string message)> TestAsync(Destination d, CancellationToken ct = default)
    {
        try
        {
            await using var c = Build(d);
            await c.Connect(ct);
            // The true argument also creates any missing parent directories.
            await c.CreateDirectory(Dir(d), true, ct);
            var probe = RemotePath(d, ".solnelor_probe");
            // Writing and then deleting a one-byte probe proves that the account can both create
            // and remove files there.
            await c.UploadBytes(new byte[] { 1 }, probe, FtpRemoteExists.Overwrite, false, null, ct);
            await c.DeleteFile(probe, ct);
            await c.Disconnect(ct);
            return (true, Lang.SftpOkMsg);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, ErrorText.Localize(ex.Message)); }
    }

    /// <summary>Uploads the file and reads back its size. Returns the remote size (-1 when unknown).</summary>
    public static async Task<long> UploadAsync(Destination d, string localPath, CancellationToken ct = default)
    {
        await using var c = Build(d);
        await c.Connect(ct);
        await c.CreateDirectory(Dir(d), true, ct);
        var remote = RemotePath(d, Path.GetFileName(localPath));
        var status = await c.UploadFile(localPath, remote, FtpRemoteExists.Overwrite, false, FtpVerify.None, null, ct);
        long rlen = -1;
        // A failed size query is ignored, which leaves the result at -1.
        try { rlen = await c.GetFileSize(remote, -1, ct); } catch { }
        await c.Disconnect(ct);
        // The status is checked only after disconnecting, so the connection is closed even when
        // the upload failed.
        if (status == FtpStatus.Failed) throw new Exception("FTP upload failed: " + Path.GetFileName(localPath));
        return rlen;
    }

    /// <summary>Downloads a remote file. Returns false when the file doesn't exist.</summary>
    public static async Task<bool> DownloadAsync(Destination d, string remoteFile, string localPath, CancellationToken ct = default)
    {
        await using var c = Build(d);
        await c.Connect(ct);
        if (!await c.FileExists(remoteFile, ct)) { await c.Disconnect(ct); return false; }
        // If a local file already exists, Resume continues the download from that file's current
        // length.
        var status = await c.DownloadFile(localPath, remoteFile, FtpLocalExists.Resume, FtpVerify.None, null, ct);
        await c.Disconnect(ct);
        return status != FtpStatus.Failed;
    }

    /// <summary>Lists recognised backup files in the remote directory, newest first.</summary>
    public static async Task<List<BackupService.SftpFileInfo>> ListFilesAsync(Destination d, CancellationToken ct = default)
    {
        var items = new List<BackupService.SftpFileInfo>();
        await using var c = Build(d);
        await c.Connect(ct);
        // A missing remote directory yields an empty list instead of an error.
        if (await c.DirectoryExists(Dir(d), ct))
        {
            foreach (var it in await c.GetListing(Dir(d), ct))
            {
                if (it.Type != FtpObjectType.File) continue;
                if (!BackupService.IsBackupFile(it.Name.ToLowerInvariant())) continue;
                items.Add(new BackupService.SftpFileInfo(it.Name, it.FullName, it.Size, it.Modified));
            }
        }
        await c.Disconnect(ct);
        // Entries are sorted by their server modification time, so the newest comes first.
        return items.OrderByDescending(x => x.Modified).ToList();
    }

    /// <summary>Deletes backup files whose modification time is older than the cutoff. Returns the number removed.</summary>
    public static async Task<int> CleanupAsync(Destination d, DateTime cutoff, CancellationToken ct = default)
    {
        int removed = 0;
        await using var c = Build(d);
        await c.Connect(ct);
        if (await c.DirectoryExists(Dir(d), ct))
        {
            foreach (var it in await c.GetListing(Dir(d), ct))
            {
                if (it.Type != FtpObjectType.File) continue;
                if (!BackupService.IsBackupFile(it.Name.ToLowerInvariant())) continue;
                // The comparison is strict, so a file stamped exactly at the cutoff is kept.
                if (it.Modified < cutoff)
                {
                    await c.DeleteFile(it.FullName, ct);
                    removed++;
                }
            }
        }
        await c.Disconnect(ct);
        return removed;
    }
}

/*
 * Stores, lists, fetches and prunes backup files in an S3 bucket described by a Destination. Each
 * public method builds its own client with Build and disposes it when done, so no client or
 * connection is shared between calls. Object keys come from Key, which puts the destination's
 * normalized remote directory in front of a file name. ListFilesAsync strips that same prefix off
 * again, and CleanupAsync deletes from that listing.
 */
using System.Net;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using PgBackup.Models;

namespace PgBackup.Services;

public static class S3Engine
{
    private static readonly string[] BackupExts = { ".zip", ".7z", ".dump", ".sql", ".tar", ".bak", ".001" };

    private static AmazonS3Client Build(Destination d)
    {
        var config = new AmazonS3Config();
        // A custom endpoint switches to path-style addressing, and the region is then used only
        // for request signing. Without an endpoint, the region picks the AWS endpoint and defaults
        // to us-east-1.
        if (!string.IsNullOrWhiteSpace(d.S3Endpoint))
        {
            var endpoint = d.S3Endpoint.Trim();
            config.ServiceURL = endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? endpoint : "https://" + endpoint;
            config.ForcePathStyle = true;
            if (!string.IsNullOrWhiteSpace(d.S3Region))
                config.AuthenticationRegion = d.S3Region.Trim();
        }
        else
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(d.S3Region) ? "us-east-1" : d.S3Region.Trim());
        }
        return new AmazonS3Client(d.S3AccessKey, d.S3SecretKey, config);
    }

    private static string Prefix(Destination d)
    {
        // Whitespace and slashes are trimmed, so " /daily/ " becomes "daily/" and a blank
        // directory gives "", which means the bucket root.
        var dir = (d.RemoteDirectory ?? "").Trim().Trim('/');
        return dir.Length != 0 ? dir + "/" : "";
    }

    private static string Key(Destination d, string fileName) => Prefix(d) + fileName;

    private static bool IsBackupFile(string name) => BackupService.IsBackupFile(name);

    public static async Task<(bool, string)> TestAsync(Destination d, CancellationToken ct = default)
    {
        try
        {
            using var client = Build(d);
            var probe = Key(d, ".solnelor_probe");
            // Writing and then deleting a small object checks both write and delete rights.
            // Cancellation is rethrown, and any other error becomes a localized message.
            await client.PutObjectAsync(new PutObjectRequest { BucketName = d.S3Bucket, Key = probe, ContentBody = "1" }, ct);
            await client.DeleteObjectAsync(d.S3Bucket, probe, ct);
            return (true, Lang.SftpOkMsg);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, ErrorText.Localize(ex.Message)); }
    }

    public static async Task<long> UploadAsync(Destination d, string localPath, CancellationToken ct = default)
    {
        using var client = Build(d);
        var key = Key(d, Path.GetFileName(localPath));
        await client.PutObjectAsync(new PutObjectRequest { BucketName = d.S3Bucket, Key = key, FilePath = localPath }, ct);
        // A failed upload throws, but if only the size lookup after it fails, the result is -1.
        try
        {
            return (await client.GetObjectMetadataAsync(d.S3Bucket, key, ct)).ContentLength;
        }
        catch
        {
            return -1L;
        }
    }

    public static async Task<bool> DownloadAsync(Destination d, string key, string localPath, CancellationToken ct = default)
    {
        using var client = Build(d);
        try
        {
            using var response = await client.GetObjectAsync(d.S3Bucket, key, ct);
            // Passing false overwrites any existing local file instead of appending to it.
            await response.WriteResponseStreamToFileAsync(localPath, false, ct);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public static Task<bool> DownloadByNameAsync(Destination d, string fileName, string localPath, CancellationToken ct = default)
        => DownloadAsync(d, Key(d, fileName), localPath, ct);

    public static async Task<List<BackupService.SftpFileInfo>> ListFilesAsync(Destination d, CancellationToken ct = default)
    {
        var list = new List<BackupService.SftpFileInfo>();
        using var client = Build(d);
        var req = new ListObjectsV2Request { BucketName = d.S3Bucket, Prefix = Prefix(d) };
        ListObjectsV2Response resp;
        do
        {
            resp = await client.ListObjectsV2Async(req, ct);
            foreach (var obj in resp.S3Objects)
            {
                // With prefix "daily/", the key "daily/old/a.zip" yields "old/a.zip", which is
                // skipped because it is in a subfolder.
                var name = obj.Key.Substring(Prefix(d).Length);
                if (name.Length != 0 && !name.Contains('/') && IsBackupFile(name))
                    list.Add(new BackupService.SftpFileInfo(name, obj.Key, obj.Size, obj.LastModified.ToLocalTime()));
            }
            // Listing continues page by page with the continuation token until the response is no
            // longer truncated.
            req.ContinuationToken = resp.NextContinuationToken;
        } while (resp.IsTruncated);
        return list.OrderByDescending(x => x.Modified).ToList();
    }

    public static async Task<int> CleanupAsync(Destination d, DateTime cutoff, CancellationToken ct = default)
    {
        var removed = 0;
        using var client = Build(d);
        foreach (var file in await ListFilesAsync(d, ct))
        {
            // Modified is in local time, so the cutoff must be local too. Only objects strictly
            // older than it are deleted and counted.
            if (!(file.Modified >= cutoff))
            {
                await client.DeleteObjectAsync(d.S3Bucket, file.FullName, ct);
                removed++;
            }
        }
        return removed;
    }
}

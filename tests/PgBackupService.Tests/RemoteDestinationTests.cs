/*
 * Sends backups to SFTP, FTP, FTPS and an S3-compatible endpoint on local ports. Uploads are
 * checked by reading the remote user's home directory on the local disk, and for S3 by listing
 * through S3Engine. The static Sftp, Ftp and S3 builders produce the destinations and are reused
 * by the restore tests. The cases cover both SFTP login modes, size verification after upload,
 * remote retention, a mismatched host fingerprint, and remote destinations being skipped when the
 * run is not a trial.
 */
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

public class RemoteDestinationTests
{
    /// <summary>
    /// Remote directories are checked as paths under this folder on the local disk, so the SFTP and
    /// FTP servers must write into the same filesystem the tests read.
    /// </summary>
    public const string Home = "/home/bkuser";

    public static Destination Sftp(string dir) => new()
    {
        Type = DestinationType.Sftp, Protocol = FtpProtocol.Sftp, Host = "127.0.0.1", Port = 2222,
        Username = "bkuser", Password = H.Pw, RemoteDirectory = dir,
    };

    /// <summary>
    /// FTP and FTPS destinations also use DestinationType.Sftp; only Protocol and the port set them
    /// apart from the SFTP builder.
    /// </summary>
    public static Destination Ftp(string dir, FtpProtocol protocol = FtpProtocol.Ftp) => new()
    {
        Type = DestinationType.Sftp, Protocol = protocol, Host = "127.0.0.1", Port = 2121,
        Username = "bkuser", Password = H.Pw, RemoteDirectory = dir,
    };

    public static Destination S3(string dir) => new()
    {
        Type = DestinationType.S3, S3Endpoint = "http://127.0.0.1:5000", S3Region = "us-east-1", S3Bucket = "pgbt",
        S3AccessKey = "test", S3SecretKey = "test", RemoteDirectory = dir,
    };

    /// <summary>
    /// Appends six hex characters from a new Guid, for example ftp_3f9a1c, so repeated runs never
    /// share a remote directory.
    /// </summary>
    private static string Unique(string name) => name + "_" + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public void One_backup_reaches_sftp_by_password_and_key_ftp_ftps_and_s3_with_the_right_size()
    {
        H.PgDb("pgb_remote", "remote-row");
        var (sp, sk, f, fs, s3) = (Unique("sftp_pw"), Unique("sftp_key"), Unique("ftp"), Unique("ftps"), Unique("s3"));
        // This path is absolute while the other directories are relative, yet both forms are
        // expected to land under Home.
        var key = Sftp("/home/bkuser/" + sk);
        key.AuthMode = SftpAuthMode.PrivateKey;
        key.PrivateKeyPath = "/tmp/pgbt/id_test";
        key.PrivateKeyPassphrase = "keypass";
        // No fingerprint is recorded yet, so verification is expected to store the one it sees,
        // together with the host and port it came from.
        key.SftpVerifyFingerprint = true;
        var job = H.PgJob(H.TempDir(), "pgb_remote");
        // The remote destinations follow the job's existing first destination, whose LocalPath is
        // read below to find the local copy.
        job.Destinations.AddRange(new[] { Sftp(sp + "/nested"), key, Ftp(f), Ftp(fs, FtpProtocol.Ftps), S3(s3) });

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        var name = Assert.Single(h.Files);
        var size = new FileInfo(Path.Combine(job.Destinations[0].LocalPath, name)).Length;
        // Each remote copy must have the same byte size as the local file.
        foreach (var dir in new[] { sp + "/nested", sk, f, fs })
            Assert.Equal(size, new FileInfo(Path.Combine(Home, dir, name)).Length);
        var listed = Assert.Single(S3Engine.ListFilesAsync(S3(s3)).Result);
        Assert.Equal((name, size), (listed.Name, listed.Size));
        // Five lines are expected: one size check for each remote destination, S3 included.
        Assert.Equal(5, log.Count(l => l.Contains($"Verified remote file {name}: size matches")));
        Assert.Equal("127.0.0.1:2222", key.KnownHostFingerprintEndpoint);
        Assert.Equal(key.LastSeenFingerprint, key.KnownHostFingerprint);
    }

    [Fact]
    public void Remote_retention_deletes_old_backups_and_keeps_new_ones()
    {
        H.PgDb("pgb_rret", "x");
        var (s, f) = (Unique("ret_sftp"), Unique("ret_ftp"));
        // The old files are seeded directly on disk, one 30 days old and one 3 days old. Ownership
        // then passes to bkuser so the remote login can delete them.
        foreach (var dir in new[] { s, f })
        {
            Directory.CreateDirectory(Path.Combine(Home, dir));
            File.WriteAllText(Path.Combine(Home, dir, "old.zip"), "x");
            File.SetLastWriteTime(Path.Combine(Home, dir, "old.zip"), DateTime.Now.AddDays(-30));
            File.WriteAllText(Path.Combine(Home, dir, "recent.zip"), "x");
            File.SetLastWriteTime(Path.Combine(Home, dir, "recent.zip"), DateTime.Now.AddDays(-3));
            H.Run("chown", "", "-R", "bkuser", Path.Combine(Home, dir));
        }
        var job = H.PgJob(H.TempDir(), "pgb_rret");
        job.Destinations.Add(Sftp(s));
        job.Destinations.Add(Ftp(f));
        // Indexes 1 and 2 are the SFTP and FTP destinations added above. With 10 days of
        // retention, old.zip at 30 days goes and recent.zip at 3 days stays.
        job.Destinations[1].RetentionDays = 10;
        job.Destinations[2].RetentionDays = 10;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        foreach (var dir in new[] { s, f })
        {
            Assert.False(File.Exists(Path.Combine(Home, dir, "old.zip")), dir);
            Assert.True(File.Exists(Path.Combine(Home, dir, "recent.zip")), dir);
            Assert.True(File.Exists(Path.Combine(Home, dir, h.Files[0])), dir);
        }
        // Remote deletions are logged as cloud backups, once for each of the two remote
        // destinations.
        Assert.Equal(2, log.Count(l => l.Contains("Removed 1 expired cloud backups")));
    }

    [Fact]
    public void A_wrong_recorded_fingerprint_refuses_the_sftp_upload()
    {
        H.PgDb("pgb_fp", "x");
        var dir = Unique("fp");
        var d = Sftp(dir);
        d.SftpVerifyFingerprint = true;
        // The endpoint matches the server, so the stored fingerprint is compared with the one
        // offered. It does not match, and the upload is refused.
        d.KnownHostFingerprint = "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        d.KnownHostFingerprintEndpoint = "127.0.0.1:2222";
        var job = H.PgJob(H.TempDir(), "pgb_fp");
        job.Destinations.Add(d);

        var (h, log) = H.RunJob(job);

        Assert.False(h.Success);
        // The run fails with PartialStoreFail and the remote directory is never created, yet the
        // fingerprint that was offered is still recorded in LastSeenFingerprint.
        Assert.Equal(Lang.PartialStoreFail, h.Note);
        Assert.Contains(log, l => l.StartsWith("    [Failed] Storing to \"SFTP"));
        Assert.False(Directory.Exists(Path.Combine(Home, dir)));
        Assert.NotNull(d.LastSeenFingerprint);
    }

    [Fact]
    public void After_the_trial_sftp_and_s3_are_skipped_and_the_local_folder_still_gets_the_file()
    {
        H.PgDb("pgb_free", "x");
        var (s, s3) = (Unique("free_sftp"), Unique("free_s3"));
        var local = H.TempDir();
        var job = H.PgJob(local, "pgb_free");
        job.Destinations.Add(Sftp(s));
        job.Destinations.Add(S3(s3));

        // With trial off, the SFTP and S3 destinations are each skipped with a warning naming the
        // Free edition. The run still succeeds because the local folder gets the file.
        var (h, log) = H.RunJob(job, trial: false);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.Single(Directory.GetFiles(local));
        Assert.Equal(2, log.Count(l => l.StartsWith("[Warning] Destination") && l.Contains("(Free)")));
        Assert.False(Directory.Exists(Path.Combine(Home, s)));
        Assert.Empty(S3Engine.ListFilesAsync(S3(s3)).Result);
    }
}

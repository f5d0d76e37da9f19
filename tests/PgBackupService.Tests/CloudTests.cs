/*
 * Runs backup jobs whose destinations are the three cloud services, as served on the local
 * machine, and checks the results by listing each remote folder back through its engine. Some
 * tests seed or read the store folder on disk directly. The rest check CloudOAuth's token reuse
 * and refresh on their own, the built-in mail relay's outbox, and a report mailed by the worker to
 * a local SMTP server.
 */
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

/// <summary>Dropbox, Google Drive, OneDrive and the mail relay, on stubs/CloudStub; SMTP on aiosmtpd.</summary>
public class CloudTests
{
    /// <summary>
    /// Same path as the cloud service's default data folder, so tests can seed and read its
    /// dropbox, gdrive, onedrive and outbox areas directly.
    /// </summary>
    public const string Store = "/tmp/pgbt/cloud";

    /// <summary>
    /// An empty token picks the refresh token known for that type; any other value, such as
    /// "rt-unknown", is used as given.
    /// </summary>
    public static Destination Cloud(DestinationType type, string dir, string token = "") => new()
    {
        Type = type, RemoteDirectory = dir,
        CloudRefreshToken = token.Length > 0 ? token : type switch
        {
            DestinationType.Dropbox => "rt-dropbox",
            DestinationType.GoogleDrive => "rt-google",
            _ => "rt-onedrive",
        },
    };

    /// <summary>
    /// Blocks on the engine's task with .Result; any type other than Dropbox and GoogleDrive is
    /// listed through OneDriveEngine.
    /// </summary>
    private static List<BackupService.SftpFileInfo> List(Destination d) => (d.Type switch
    {
        DestinationType.Dropbox => DropboxEngine.ListFilesAsync(d),
        DestinationType.GoogleDrive => GoogleDriveEngine.ListFilesAsync(d),
        _ => OneDriveEngine.ListFilesAsync(d),
    }).Result;

    private static readonly DestinationType[] Clouds = { DestinationType.Dropbox, DestinationType.GoogleDrive, DestinationType.OneDrive };

    [Fact]
    public void A_large_backup_reaches_each_cloud_and_is_listed_back_with_its_size()
    {
        H.PgBigDb("pgb_cloud");
        var dir = "backups/c" + Guid.NewGuid().ToString("N")[..6];
        var job = H.PgJob(H.TempDir(), "pgb_cloud");
        job.Format = DumpFormat.Plain;
        job.ZipAfterDump = false;
        job.Destinations.AddRange(Clouds.Select(t => Cloud(t, dir)));

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        var name = Assert.Single(h.Files);
        // Destinations[0] is the local folder that PgJob adds before the clouds, so the local copy
        // gives the expected size.
        var size = new FileInfo(Path.Combine(job.Destinations[0].LocalPath, name)).Length;
        // 4 << 20 is 4,194,304 bytes.
        Assert.True(size > 4 << 20, "big enough for OneDrive's upload session");
        foreach (var t in Clouds)
        {
            var listed = Assert.Single(List(Cloud(t, dir)));
            Assert.Equal((name, size), (listed.Name, listed.Size));
        }
        // One "Verified remote file" line is expected per cloud, three in all.
        Assert.True(3 == log.Count(l => l.Contains($"Verified remote file {name}")), string.Join("\n", log));
    }

    [Fact]
    public void A_refresh_token_the_provider_does_not_know_fails_the_store()
    {
        H.PgDb("pgb_badtoken", "x");
        var job = H.PgJob(H.TempDir(), "pgb_badtoken");
        job.Destinations.Add(Cloud(DestinationType.Dropbox, "bad", "rt-unknown"));

        var (h, log) = H.RunJob(job);

        Assert.False(h.Success);
        Assert.Equal(Lang.PartialStoreFail, h.Note);
        // The unknown refresh token gets a 400 invalid_grant from the token endpoint, which
        // CloudOAuth reports as "OAuth HTTP 400".
        Assert.Contains(log, l => l.StartsWith("    [Failed] Storing to \"Dropbox") && l.Contains("400"));
    }

    [Fact]
    public void Cloud_retention_deletes_old_backups_and_keeps_new_ones()
    {
        H.PgDb("pgb_cret", "x");
        var dir = "ret" + Guid.NewGuid().ToString("N")[..6];
        // Each area gets old.zip, dated 30 days back, and recent.zip, dated now; with
        // RetentionDays 10 only old.zip has expired.
        foreach (var area in new[] { "dropbox", "gdrive", "onedrive" })
        {
            var folder = Directory.CreateDirectory(Path.Combine(Store, area, dir)).FullName;
            File.WriteAllText(Path.Combine(folder, "old.zip"), "x");
            File.SetLastWriteTime(Path.Combine(folder, "old.zip"), DateTime.Now.AddDays(-30));
            File.WriteAllText(Path.Combine(folder, "recent.zip"), "x");
        }
        var job = H.PgJob(H.TempDir(), "pgb_cret");
        job.Destinations.AddRange(Clouds.Select(t => { var d = Cloud(t, dir); d.RetentionDays = 10; return d; }));

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        foreach (var t in Clouds)
            Assert.Equal(new[] { "recent.zip", h.Files[0] }.Order(), List(Cloud(t, dir)).Select(f => f.Name).Order());
        Assert.Equal(3, log.Count(l => l.Contains("Removed 1 expired cloud backups")));
    }

    [Fact]
    public void CloudOAuth_keeps_a_valid_token_and_refreshes_one_about_to_expire()
    {
        // A 5-minute expiry is kept; 30 seconds falls inside the one-minute margin, so a refresh
        // is tried, and with no refresh token it throws, wrapped in an AggregateException by
        // .Result.
        var d = new Destination { Type = DestinationType.GoogleDrive, CloudAccessToken = "kept", CloudTokenExpiry = DateTime.UtcNow.AddMinutes(5) };
        Assert.Equal("kept", CloudOAuth.GetAccessTokenAsync(d, default).Result);

        d.CloudTokenExpiry = DateTime.UtcNow.AddSeconds(30);
        Assert.Throws<AggregateException>(() => CloudOAuth.GetAccessTokenAsync(d, default).Result);
        d.CloudRefreshToken = "rt-google";
        var fresh = CloudOAuth.GetAccessTokenAsync(d, default).Result;
        Assert.StartsWith("at_", fresh);
        Assert.Equal(fresh, d.CloudAccessToken);
        // The endpoint answers expires_in 3600, so the new expiry lands about 60 minutes ahead.
        Assert.InRange(d.CloudTokenExpiry, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
    }

    [Fact]
    public void The_builtin_relay_puts_the_mail_into_the_outbox()
    {
        var subject = "relay " + Guid.NewGuid().ToString("N");

        EmailService.SendAsync(new SmtpSettings(), "ops@example.test; dba@example.test", subject, "body").Wait();

        var mail = Directory.GetFiles(Path.Combine(Store, "outbox")).Select(File.ReadAllText).Single(m => m.Contains(subject));
        // The two ';'-separated recipients must appear as a JSON "to" array, in order.
        Assert.Contains("\"to\":[\"ops@example.test\",\"dba@example.test\"]", mail);
    }

    [Fact]
    public void The_worker_mails_the_report_through_smtp()
    {
        H.PgDb("pgb_mail", "x");
        var name = "mail" + Guid.NewGuid().ToString("N")[..6];
        var job = WorkerTests.Scheduled(H.PgJob(H.TempDir(), "pgb_mail"));
        job.Name = name;
        job.EmailEnabled = true;
        job.EmailOnSuccess = "ops@example.test";
        var state = new AppState
        {
            Language = "en", Jobs = { job },
            Smtp = new SmtpSettings { UseBuiltin = false, Host = "127.0.0.1", Port = 2525, UseSsl = false, From = "backup@example.test" },
        };

        WorkerTests.RunWorker(state, s => s.Jobs[0].History.Count > 0);

        var expected = $"Subject: Success on job \"{name}\"";
        // The mail arrives asynchronously, so the log is polled up to 20 times at 500 ms, about 10
        // seconds, before the final check.
        for (int i = 0; i < 20 && !File.ReadAllText("/tmp/pgbt/smtp.log").Contains(expected); i++) Thread.Sleep(500);
        Assert.Contains(expected, File.ReadAllText("/tmp/pgbt/smtp.log"));
    }
}

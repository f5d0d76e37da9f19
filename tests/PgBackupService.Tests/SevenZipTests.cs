/*
 * Tests 7-Zip archiving: encrypted 7z archives split into volumes, a password-protected zip made
 * by 7-Zip, and a run failing when 7za cannot be found. EncryptedSplit builds the job that the S3
 * restore test also uses. SevenZa runs 7za and maps success to 0 and any exception to 1, so the
 * tests can check whether a password opens an archive.
 */
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

public class SevenZipTests
{
    public static Job EncryptedSplit(string dir, string db)
    {
        var job = H.PgJob(dir, db);
        job.Format = DumpFormat.Plain;
        job.ArchiveFormat = ArchiveFormat.SevenZip;
        // With no compression and 1 MB volumes, a large dump has to be split across several parts.
        job.ArchiveLevel = ArchiveLevel.None;
        job.Encrypt = true;
        job.ArchivePassword = "arch-pw";
        job.SplitVolumeMB = 1;
        job.CompressPriority = CompressPriority.BelowNormal;
        return job;
    }

    private static int SevenZa(params string[] args)
    {
        try { H.Run("7za", "", args); return 0; }
        catch { return 1; }
    }

    [Fact]
    public void An_encrypted_split_7z_reaches_the_folder_in_volumes_that_open_only_with_the_password()
    {
        H.PgBigDb("pgb_big");
        var dir = H.TempDir();

        var (h, log) = H.RunJob(EncryptedSplit(dir, "pgb_big"));

        Assert.True(h.Success, string.Join('\n', log));
        var parts = Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToList();
        // The 1 MB volume size is expected to yield at least three parts.
        Assert.True(parts.Count >= 3, string.Join(", ", parts));
        // Each volume is named with the database, the timestamp and .7z followed by a three-digit
        // number.
        Assert.All(parts, p => Assert.Matches(@"^pgb_big_\d{8}_\d{6}\.7z\.\d{3}$", p));
        Assert.Equal(parts, h.Files.Order());
        Assert.Equal(parts.Sum(p => new FileInfo(Path.Combine(dir, p!)).Length), h.TotalBytes);
        Assert.Contains(log, l => l.Contains("Compressed -> ") && l.Contains(".7z.001"));

        var first = Path.Combine(dir, parts[0]!);
        // The t command fails with a wrong password and passes with the job's password, which
        // shows the volumes are encrypted.
        Assert.NotEqual(0, SevenZa("t", "-pwrong", first));
        Assert.Equal(0, SevenZa("t", "-parch-pw", first));
    }

    [Fact]
    public void A_zip_made_by_7zip_carries_the_password()
    {
        H.PgDb("pgb_7zip", "x");
        var dir = H.TempDir();
        var job = H.PgJob(dir, "pgb_7zip");
        job.ArchiveFormat = ArchiveFormat.ZipSevenZip;
        job.ArchiveLevel = ArchiveLevel.Highest;
        job.Encrypt = true;
        job.ArchivePassword = "zip-pw";
        // -bd is passed to 7za as an extra argument and must not break the run.
        job.ExtraArchiveArgs = "-bd";

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        var zip = Assert.Single(Directory.GetFiles(dir, "pgb_7zip_*.zip"));
        Assert.NotEqual(0, SevenZa("t", "-pwrong", zip));
        Assert.Equal(0, SevenZa("t", "-pzip-pw", zip));
    }

    [Fact]
    public void Without_7za_the_run_fails_with_Msg7zMissing()
    {
        H.PgDb("pgb_no7z", "x");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Pointing PATH at an empty folder hides 7za. The PostgreSQL bin folder is given through
        // PgBinDirectory, so the dump itself does not depend on PATH.
        Environment.SetEnvironmentVariable("PATH", H.TempDir());
        try
        {
            var job = H.PgJob(H.TempDir(), "pgb_no7z");
            job.ArchiveFormat = ArchiveFormat.SevenZip;
            var (h, log) = H.RunJob(job, state: new AppState { PgBinDirectory = "/usr/lib/postgresql/15/bin" });

            Assert.False(h.Success);
            // The missing tool is logged as an exception for the database, carrying the
            // Msg7zMissing text.
            Assert.Contains(log, l => l.Contains("[Exception] pgb_no7z:") && l.Contains(Lang.Msg7zMissing));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}

/*
 * Runs PostgreSQL backup jobs end to end against a live server and checks the history entry, the
 * log lines and the files left in the destination folder. Each test builds a job, sets the options
 * it exercises, runs it and asserts on the result. The cases cover plain and other dump formats,
 * archive naming patterns, choosing all non-system databases, retention of old files, and the
 * failure paths for a bad password, a canceled token and no enabled destination.
 */
using System.IO.Compression;
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

public class PostgresBackupTests
{
    [Fact]
    public void Two_databases_are_dumped_zipped_and_stored_in_the_folder()
    {
        // Each database gets its own row value, so the content check below can tell the two dumps
        // apart.
        H.PgDb("pgb_one", "alpha-row");
        H.PgDb("pgb_two", "beta-row");
        var dir = H.TempDir();
        var job = H.PgJob(dir, "pgb_one", "pgb_two");
        job.Format = DumpFormat.Plain;
        job.Connection.Vacuum = VacuumMode.VacuumAnalyze;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.Equal(2, h.DatabaseCount);
        // Sorting relies on archive names starting with the database name, which puts pgb_one's
        // archive first; zips[0] is opened as that archive below.
        var zips = Directory.GetFiles(dir, "*.zip").OrderBy(x => x).ToList();
        Assert.Equal(2, zips.Count);
        // TotalBytes must equal the summed size of the archives on disk, so it counts the zipped
        // output and not the raw dump size.
        Assert.Equal(zips.Sum(z => new FileInfo(z).Length), h.TotalBytes);
        Assert.Equal(zips.Select(Path.GetFileName), h.Files.OrderBy(x => x));
        // A successful object line starts with a check mark and ends with a size in parentheses.
        Assert.Matches(@"^✓ pgb_one \(.+\)$", h.Objects[0]);
        using (var zip = ZipFile.OpenRead(zips[0]))
        {
            // Each archive holds exactly one entry: the plain dump, named with the database, an
            // eight-digit date and a six-digit time.
            var entry = Assert.Single(zip.Entries);
            Assert.Matches(@"^pgb_one_\d{8}_\d{6}\.sql$", entry.Name);
            Assert.Contains("alpha-row", new StreamReader(entry.Open()).ReadToEnd());
        }
        // With VacuumAnalyze set, a VACUUM line is expected for each dumped database.
        Assert.Contains(log, l => l.Contains("VACUUM pgb_one done"));
        // This log line shows the raw dump was removed once it had been zipped.
        Assert.Contains(log, l => l.Contains("Deleted temporary file"));
    }

    /// <summary>
    /// The directory format produces a folder rather than one file, so this case looks for its
    /// toc.dat inside the archive instead of an extension.
    /// </summary>
    [Theory]
    [InlineData(DumpFormat.Custom, ".dump")]
    [InlineData(DumpFormat.Tar, ".tar")]
    [InlineData(DumpFormat.Directory, "toc.dat")]
    public void Each_dump_format_lands_in_the_archive(DumpFormat format, string inside)
    {
        H.PgDb("pgb_fmt", "x");
        var dir = H.TempDir();
        var job = H.PgJob(dir, "pgb_fmt");
        job.Format = format;
        // NameOnly drops the timestamp, which is why the archive path can be written as
        // pgb_fmt.zip.
        job.NamePattern = BackupNamePattern.NameOnly;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        using var zip = ZipFile.OpenRead(Path.Combine(dir, "pgb_fmt.zip"));
        // EndsWith on FullName also matches entries inside subfolders, such as the directory
        // format's toc.dat.
        Assert.Contains(zip.Entries, e => e.FullName.EndsWith(inside));
    }

    [Fact]
    public void All_non_system_databases_are_listed_from_the_server_without_an_archive()
    {
        H.PgDb("pgb_all", "x");
        var dir = H.TempDir();
        // No database names are passed here; AllNonSystem has the list read from the server.
        var job = H.PgJob(dir);
        job.SelectionMode = DbSelectionMode.AllNonSystem;
        job.ZipAfterDump = false;
        // DayOfWeek appends the current weekday name, for example pgb_all_Monday.dump. Because
        // zipping is off, the dump file itself stays in the folder.
        job.NamePattern = BackupNamePattern.DayOfWeek;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.True(File.Exists(Path.Combine(dir, $"pgb_all_{DateTime.Now.DayOfWeek}.dump")));
        // System databases such as postgres and the template databases must not appear among the
        // objects.
        Assert.DoesNotContain(h.Objects, o => o.Contains("postgres") || o.Contains("template"));
    }

    [Fact]
    public void A_wrong_password_fails_the_dump_and_the_run()
    {
        var dir = H.TempDir();
        var job = H.PgJob(dir, "postgres");
        job.Connection.Password = "wrong";

        var (h, log) = H.RunJob(job);

        Assert.False(h.Success);
        Assert.Contains(log, l => l.Contains("[Failed] postgres:") && l.Contains("password authentication failed"));
        // The note counts successful databases over attempted ones, which is 0 of 1 here.
        Assert.Equal("0/1 databases", h.Note);
        Assert.Equal(new[] { "✕ postgres" }, h.Objects);
        // A failed dump leaves no file at all in the destination folder.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void A_canceled_run_is_logged_and_noted_as_canceled()
    {
        Lang.Init("en");
        var log = new List<string>();
        // The token is created already canceled, so the run stops at once. Lang.Init("en") fixes
        // the language, so the localized note and log text can be compared.
        var h = new BackupService(new AppState(), log.Add)
            .RunJobAsync(H.PgJob(H.TempDir(), "postgres"), new CancellationToken(true)).Result;

        Assert.False(h.Success);
        Assert.Equal(Lang.NoteCanceled, h.Note);
        Assert.Contains(Lang.LogCanceled, log);
    }

    [Fact]
    public void No_enabled_destination_stops_the_run()
    {
        var job = H.PgJob(H.TempDir(), "postgres");
        // Disabling the only destination leaves the run nowhere to store its output.
        job.Destinations[0].Enabled = false;

        var (h, _) = H.RunJob(job);

        Assert.False(h.Success);
        Assert.Equal(Lang.NoteNoDest, h.Note);
    }

    [Fact]
    public void Retention_deletes_old_backup_files_and_keeps_new_and_foreign_ones()
    {
        H.PgDb("pgb_ret", "x");
        var dir = H.TempDir();
        var old = Path.Combine(dir, "pgb_ret_old.zip");
        var oldForeign = Path.Combine(dir, "notes.txt");
        var recent = Path.Combine(dir, "pgb_ret_recent.zip");
        // Three files are seeded: an old file with a backup extension, an old file without one,
        // and a recent backup.
        foreach (var f in new[] { old, oldForeign, recent }) File.WriteAllText(f, "x");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(oldForeign, DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-20));
        var job = H.PgJob(dir, "pgb_ret");
        // Retention is one month with no day limit. The file 40 days old is past it and is
        // deleted, while the file 20 days old is kept.
        job.Destinations[0].RetentionMonths = 1;
        job.Destinations[0].RetentionDays = null;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.False(File.Exists(old));
        // notes.txt survives despite its age, because only files with backup extensions are
        // removed.
        Assert.True(File.Exists(oldForeign));
        Assert.True(File.Exists(recent));
        // The count is 1: only pgb_ret_old.zip expired, since this run's new backup and
        // pgb_ret_recent.zip are both recent.
        Assert.Contains(log, l => l.Contains("Removed 1 expired local backups"));
    }
}

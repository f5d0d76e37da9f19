/*
 * Stores a database with an ordinary backup job, then runs a restore job that reads the stored
 * file back into a new or an existing database. The file can come from a local folder, SFTP or S3.
 * RestoreJob builds the Restore-kind job from a connection, a source destination and items, and
 * Backup runs a job and fails the test at once if that run did not succeed. The cases cover
 * PostgreSQL custom and plain dumps, MySQL, an encrypted split 7z, a database with no file in the
 * source, and refusal outside the trial.
 */
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

/// <summary>Round trips: a backup job stores, a restore job reads it back into a database.</summary>
public class RestoreTests
{
    /// <summary>
    /// Each item names the database whose backup is looked up in the source. TargetDatabase and
    /// File can narrow where it goes and which file is used.
    /// </summary>
    public static Job RestoreJob(DbConnection c, Destination source, params RestoreItem[] items) => new()
    {
        Name = "restore", Kind = JobKind.Restore, Connection = c,
        Restore = new RestoreSource { Source = source, Items = items.ToList() },
    };

    private static void Backup(Job job)
    {
        var (h, log) = H.RunJob(job);
        Assert.True(h.Success, string.Join('\n', log));
    }

    [Fact]
    public void PostgreSQL_custom_dump_from_a_local_folder_into_a_new_database()
    {
        H.PgDb("pgb_rs", "restore-me");
        H.Psql("postgres", "DROP DATABASE IF EXISTS pgb_rs_new;");
        var dir = H.TempDir();
        // A decoy zip carries an older timestamp in its name and an older write time. The restore
        // is expected to pick the newer real backup instead.
        File.WriteAllText(Path.Combine(dir, "pgb_rs_19990101_000000.zip"), "an older backup");
        File.SetLastWriteTime(Path.Combine(dir, "pgb_rs_19990101_000000.zip"), new DateTime(1999, 1, 1));
        Backup(H.PgJob(dir, "pgb_rs"));

        var (h, log) = H.RunJob(RestoreJob(H.Pg(), new Destination { LocalPath = dir },
            new RestoreItem { Database = "pgb_rs", TargetDatabase = "pgb_rs_new" }));

        Assert.True(h.Success, string.Join('\n', log));
        // The target database was dropped beforehand, so the restore itself must have created it
        // with the row.
        Assert.Equal("restore-me", H.Psql("pgb_rs_new", "SELECT v FROM t;").Trim());
        Assert.Equal("Restored to pgb_rs_new", h.Note);
        Assert.Equal(1, h.DatabaseCount);
        Assert.Equal(new[] { "✓ pgb_rs_new" }, h.Objects);
        // The largest path by name has the newest timestamp. TotalBytes equal to that file's size
        // shows the decoy was not the one restored.
        Assert.Equal(new FileInfo(Directory.GetFiles(dir).Max()!).Length, h.TotalBytes);
    }

    [Fact]
    public void A_plain_sql_backup_restores_into_an_existing_database()
    {
        H.PgDb("pgb_plain", "plain-row");
        H.PgDb("pgb_plain_into", "other");
        var dir = H.TempDir();
        // Plain format with zipping off leaves a bare .sql file, which the restore then runs as a
        // script.
        var job = H.PgJob(dir, "pgb_plain");
        job.Format = DumpFormat.Plain;
        job.ZipAfterDump = false;
        Backup(job);

        var (h, log) = H.RunJob(RestoreJob(H.Pg(), new Destination { LocalPath = dir }, new RestoreItem
        {
            Database = "pgb_plain", TargetDatabase = "pgb_plain_into", File = Path.GetFileName(Directory.GetFiles(dir)[0]),
        }));

        // The existing table t makes the plain script stop on its CREATE TABLE.
        Assert.False(h.Success);
        Assert.Contains(log, l => l.Contains("[Failed]") && l.Contains("already exists"));
        // Dropping the conflicting table lets the same plain script succeed on the second attempt.
        H.Psql("pgb_plain_into", "DROP TABLE t;");
        (h, log) = H.RunJob(RestoreJob(H.Pg(), new Destination { LocalPath = dir }, new RestoreItem
        {
            Database = "pgb_plain", TargetDatabase = "pgb_plain_into",
        }));
        Assert.True(h.Success, string.Join('\n', log));
        Assert.Equal("plain-row", H.Psql("pgb_plain_into", "SELECT v FROM t;").Trim());
    }

    [Fact]
    public void MySQL_backup_restored_from_sftp()
    {
        H.MyDb("myb_rs", "from-sftp");
        H.Mysql("DROP DATABASE IF EXISTS myb_rs_new;");
        var sftp = RemoteDestinationTests.Sftp("rs" + Guid.NewGuid().ToString("N")[..6]);
        var job = H.PgJob(H.TempDir(), "myb_rs");
        // Only the connection changes to MySQL, and the same kind of job then backs up a MySQL
        // database.
        job.Connection = H.My();
        job.Destinations.Add(sftp);
        Backup(job);

        var (h, log) = H.RunJob(RestoreJob(H.My(), sftp, new RestoreItem { Database = "myb_rs", TargetDatabase = "myb_rs_new" }));

        Assert.True(h.Success, string.Join('\n', log));
        // This line shows the backup was downloaded from the SFTP source before it was restored.
        Assert.Contains(log, l => l.StartsWith("  Downloading remote backup myb_rs_"));
        Assert.Equal("from-sftp", H.Mysql("SELECT v FROM t;", "myb_rs_new").Trim());
    }

    [Fact]
    public void An_encrypted_split_7z_restored_from_s3()
    {
        H.PgBigDb("pgb_rs7");
        H.Psql("postgres", "DROP DATABASE IF EXISTS pgb_rs7_new;");
        var s3 = RemoteDestinationTests.S3("rs7" + Guid.NewGuid().ToString("N")[..6]);
        var job = SevenZipTests.EncryptedSplit(H.TempDir(), "pgb_rs7");
        job.Destinations.Add(s3);
        Backup(job);

        var restore = RestoreJob(H.Pg(), s3, new RestoreItem { Database = "pgb_rs7", TargetDatabase = "pgb_rs7_new" });
        var (h, log) = H.RunJob(restore);
        // Without Decrypt and the archive password, extraction fails, so this first restore
        // attempt must fail.
        Assert.False(h.Success);
        Assert.Contains(log, l => l.Contains("7-Zip extraction failed"));

        restore.Restore.Decrypt = true;
        restore.Restore.Password = "arch-pw";
        (h, log) = H.RunJob(restore);
        Assert.True(h.Success, string.Join('\n', log));
        Assert.Equal("150001", H.Psql("pgb_rs7_new", "SELECT count(*) FROM t;").Trim());
        // Split volumes are each downloaded on their own, so the test expects at least five
        // download lines.
        Assert.True(log.Count(l => l.StartsWith("  Downloading remote backup pgb_rs7_")) >= 5);
    }

    [Fact]
    public void An_item_with_no_file_in_the_source_fails_with_LogNoFileForDb()
    {
        // The source folder is empty, so no backup matches pgb_nothing.
        var (h, log) = H.RunJob(RestoreJob(H.Pg(), new Destination { LocalPath = H.TempDir() },
            new RestoreItem { Database = "pgb_nothing" }));

        Assert.False(h.Success);
        Assert.Contains("[Failed] pgb_nothing: no backup file for this database in the source", log);
        Assert.Equal("0/1 databases", h.Note);
    }

    [Fact]
    public void After_the_trial_restore_is_refused_and_nothing_is_restored()
    {
        H.PgDb("pgb_lic", "x");
        H.Psql("postgres", "DROP DATABASE IF EXISTS pgb_lic_new;");
        var dir = H.TempDir();
        Backup(H.PgJob(dir, "pgb_lic"));

        var (h, log) = H.RunJob(RestoreJob(H.Pg(), new Destination { LocalPath = dir },
            new RestoreItem { Database = "pgb_lic", TargetDatabase = "pgb_lic_new" }), trial: false);

        Assert.False(h.Success);
        Assert.Equal(Lang.NoteLicense, h.Note);
        Assert.Contains(log, l => l.StartsWith("[Error] Restore jobs require Professional or higher (current: Free)"));
        // Empty output means pg_database has no row for the target, so the target database was
        // never created.
        Assert.Equal("", H.Psql("postgres", "SELECT 1 FROM pg_database WHERE datname = 'pgb_lic_new';").Trim());
    }
}

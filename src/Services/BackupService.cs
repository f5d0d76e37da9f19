/*
 * Runs one backup or restore job and returns a HistoryEntry describing it. RunJobAsync sets up a
 * private staging folder and, if needed, an SSH tunnel whose local port replaces the job's
 * endpoint. It then hands off to BackupAsync or RestoreAsync. A backup dumps each database,
 * optionally archives it with ZipFile or 7za, sends every file to each allowed destination and
 * then applies retention. A restore finds the backup file, downloads it and any split volumes,
 * extracts the dump and loads it with the engine's client. Tools are looked up per call in
 * configured folders and then PATH. Every step reports through the log callback, and errors become
 * the entry's Note.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using PgBackup.Models;
using Renci.SshNet;

namespace PgBackup.Services;

/// <summary>Runs one job: dumps, archives, stores and prunes for a backup; fetches, extracts and
/// restores for a restore. Every step is reported through the log callback.</summary>
public sealed class BackupService
{
    /// <summary>
    /// One remote or local backup file; the restore path uses it for every destination type, not
    /// only SFTP.
    /// </summary>
    public sealed record SftpFileInfo(string Name, string FullName, long Size, DateTime Modified);

    /// <summary>
    /// Extensions treated as backup files by listing and retention; ".001" is the first volume of a
    /// split archive, and later volumes are matched separately by IsLaterVolume.
    /// </summary>
    private static readonly string[] BackupExts = { ".zip", ".7z", ".dump", ".sql", ".tar", ".bak", ".001" };
    /// <summary>
    /// Extensions that ExtractAsync accepts as the dump inside an extracted archive.
    /// </summary>
    private static readonly string[] DumpExts = { ".dump", ".sql", ".tar", ".bak" };
    /// <summary>
    /// Static, so one ApplyTempDir call changes the staging folder for every BackupService
    /// instance.
    /// </summary>
    private static string _tempRoot = DefaultTemp;
    private static string DefaultTemp => Path.Combine(Path.GetTempPath(), "PgBackup");

    private readonly AppState _state;
    private readonly Action<string> _log;

    public BackupService(AppState state, Action<string> log)
    {
        _state = state;
        _log = log;
    }

    /// <summary>Sets the staging folder; blank means a folder under the system temp path.</summary>
    public static void ApplyTempDir(string dir) =>
        _tempRoot = string.IsNullOrWhiteSpace(dir) ? DefaultTemp : dir.Trim();

    /// <summary>Splits on whitespace; double quotes keep a part with spaces together.</summary>
    public static IEnumerable<string> SplitArgs(string args)
    {
        // Quote characters toggle quoting and are dropped; they are never appended to the part.
        var cur = new StringBuilder();
        // any marks that a part has started, so a quoted empty string still yields one empty
        // argument. For example, a "b c" "" yields "a", "b c" and "".
        bool quoted = false, any = false;
        foreach (var ch in args ?? "")
        {
            // An unmatched quote keeps the rest of the input, spaces included, in one part.
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) yield return cur.ToString();
                cur.Clear(); any = false;
            }
            else { cur.Append(ch); any = true; }
        }
        // Flushes the last part, since the input need not end in whitespace.
        if (any) yield return cur.ToString();
    }

    /// <summary>Backup files by extension, the later volumes (.002, .003 …) of a split archive
    /// included.</summary>
    public static bool IsBackupFile(string name) =>
        BackupExts.Contains(Path.GetExtension(name ?? "").ToLowerInvariant()) || IsLaterVolume(name ?? "");

    /// <summary>
    /// Only a three-digit numeric extension above 1 counts: ".002" and ".015" match, while ".001",
    /// ".000" and ".1" do not.
    /// </summary>
    private static bool IsLaterVolume(string name)
    {
        var ext = Path.GetExtension(name);
        // The digit check runs first, so int.Parse only ever sees three ASCII digits.
        return ext.Length == 4 && ext.Skip(1).All(char.IsAsciiDigit) && int.Parse(ext[1..]) > 1;
    }

    public async Task<HistoryEntry> RunJobAsync(Job job, CancellationToken ct)
    {
        var h = new HistoryEntry { Time = DateTime.Now };
        var sw = Stopwatch.StartNew();
        // Each run gets its own folder, named with 12 hex characters of a new GUID, so parallel
        // jobs never share files. The finally block removes it.
        var work = Path.Combine(_tempRoot, "run_" + Guid.NewGuid().ToString("N")[..12]);
        SshTunnel? tunnel = null;
        try
        {
            Directory.CreateDirectory(work);
            // Early returns inside the try still pass through the finally, which disposes the
            // tunnel and deletes the staging folder.
            if (job.Kind == JobKind.Restore && !License.AllowRestore)
            {
                _log(string.Format(Lang.LogLicRestore, License.EditionName));
                h.Note = Lang.NoteLicense;
                return Finish(job, h, sw);
            }
            if (job.Connection.SshEnabled)
            {
                if (!License.AllowSshTunnel)
                {
                    _log(string.Format(Lang.MsgLicFeature, "SSH", "Standard"));
                    h.Note = Lang.NoteLicense;
                    return Finish(job, h, sw);
                }
                // Opening the tunnel is the only step here whose failure is reported as an SSH
                // error; later exceptions reach the general catch below.
                try { tunnel = SshTunnel.Open(job.Connection); }
                catch (Exception ex)
                {
                    _log(string.Format(Lang.LogSshFail, ErrorText.Localize(ex.Message)));
                    h.Note = Lang.NoteSshFail;
                    return Finish(job, h, sw);
                }
                _log(string.Format(Lang.LogSshOpen, tunnel.LocalPort));
                // From here on, dumps and restores connect to the local tunnel end, so every
                // client tool talks to the database through SSH.
                job = job.WithConnection(job.Connection.WithEndpoint("127.0.0.1", tunnel.LocalPort));
            }
            if (job.Kind == JobKind.Restore) await RestoreAsync(job, work, h, ct);
            else await BackupAsync(job, work, h, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as its own note. Success is not set on this path or in the
            // general catch, so it keeps whatever value the entry had.
            _log(Lang.LogCanceled);
            h.Note = Lang.NoteCanceled;
        }
        catch (Exception ex)
        {
            _log(ErrorText.Localize(ex.Message));
            h.Note = ErrorText.Localize(ex.Message);
        }
        finally
        {
            tunnel?.Dispose();
            // A failed cleanup of the staging folder is ignored so it cannot replace the job's
            // real outcome.
            try { Directory.Delete(work, true); } catch { }
        }
        // This Finish call is reached only after the try completes or an exception is caught; the
        // early returns above call Finish themselves.
        return Finish(job, h, sw);
    }

    private HistoryEntry Finish(Job job, HistoryEntry h, Stopwatch sw)
    {
        // Stamps the elapsed time last, so it covers tunnel setup, work and cleanup up to this
        // point.
        h.DurationSec = sw.Elapsed.TotalSeconds;
        _log(string.Format(Lang.LogJobDone, job.Name, h.Note, Format.Size(h.TotalBytes)));
        return h;
    }

    // ---------------- tools ----------------

    private static string? FindTool(string name, IEnumerable<string?> dirs)
    {
        // On Windows only the ".exe" name is probed; elsewhere the bare tool name is used.
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        // Explicit folders are searched before PATH, so a configured or bundled tool wins over an
        // installed one. The first existing file is returned.
        foreach (var dir in dirs.Concat(path))
        {
            // Skips empty PATH entries and unset folder settings, which would otherwise combine
            // into a relative path.
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var p = Path.Combine(dir.Trim(), exe);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Looks in the configured PostgreSQL bin folder, then the "pgtools" folder beside the
    /// application, then PATH.
    /// </summary>
    private string? PgTool(string name) =>
        FindTool(name, new[] { _state.PgBinDirectory, Path.Combine(AppContext.BaseDirectory, "pgtools") });

    /// <summary>
    /// The Program Files search runs only when the configured folder, "mytools" and PATH all fail.
    /// </summary>
    private static string? MyTool(string name, DbConnection c) =>
        FindTool(name, new[] { c.MySqlBinDir, Path.Combine(AppContext.BaseDirectory, "mytools") })
        ?? FindTool(name, MyDefaultDirs());

    /// <summary>The bin folders of MySQL and MariaDB installs under Program Files.</summary>
    private static IEnumerable<string> MyDefaultDirs()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Returns nothing when the Program Files folder is unknown or absent, as on systems
        // without it.
        if (pf.Length == 0 || !Directory.Exists(pf)) return Array.Empty<string>();
        // Each MySQL* or MariaDB* folder contributes "bin" under each of its subfolders and under
        // itself. For example, ProgramFiles\MySQL\Server gives ProgramFiles\MySQL\Server\bin.
        return Directory.GetDirectories(pf)
            .Where(d => Path.GetFileName(d).StartsWith("MySQL", StringComparison.OrdinalIgnoreCase)
                     || Path.GetFileName(d).StartsWith("MariaDB", StringComparison.OrdinalIgnoreCase))
            .SelectMany(d => Directory.GetDirectories(d).Append(d))
            .Select(d => Path.Combine(d, "bin"));
    }

    private static string? SevenZa() => FindTool("7za", new[] { Path.Combine(AppContext.BaseDirectory, "7ztools") });

    /// <summary>
    /// Output is redirected and no window is shown, so the tools run in the background and stderr
    /// is available for error messages.
    /// </summary>
    private static ProcessStartInfo Psi(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as one argument, so values with spaces, such as paths or
        // passwords, need no manual quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>A PostgreSQL client call: connection flags first, the password in PGPASSWORD.</summary>
    private static ProcessStartInfo PgPsi(string exe, DbConnection c, IEnumerable<string> args)
    {
        // Connection flags come before the caller's arguments. -w stops the tool from prompting
        // for a password, so it fails instead of waiting for input.
        var psi = Psi(exe, new[] { "-h", c.Host.Trim(), "-p", c.Port.ToString(), "-U", c.Username, "-w" }.Concat(args));
        // The password goes through the environment rather than the command line; a null password
        // is sent as empty.
        psi.EnvironmentVariables["PGPASSWORD"] = c.Password ?? "";
        if (!string.IsNullOrWhiteSpace(c.SslMode)) psi.EnvironmentVariables["PGSSLMODE"] = c.SslMode.Trim();
        // Zero or a negative timeout leaves PGCONNECT_TIMEOUT unset, so libpq's own default
        // applies.
        if (c.ConnectTimeoutSec > 0) psi.EnvironmentVariables["PGCONNECT_TIMEOUT"] = c.ConnectTimeoutSec.ToString();
        return psi;
    }

    private static Task<(int code, string stdout, string stderr)> Run(ProcessStartInfo psi, CancellationToken ct,
        ProcessPriorityClass? priority = null) => MySqlEngine.RunAsync(psi, ct, null, priority);

    /// <summary>
    /// A Directory-format dump is a folder, so its size is the sum of every file below it.
    /// </summary>
    private static long SizeOf(string path) => Directory.Exists(path)
        ? Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
        : new FileInfo(path).Length;

    // ---------------- backup ----------------

    private async Task BackupAsync(Job job, string work, HistoryEntry h, CancellationToken ct)
    {
        var c = job.Connection;
        // Disabled destinations are ignored entirely: nothing is stored there and retention is not
        // applied.
        var dests = job.Destinations.Where(d => d.Enabled).ToList();
        if (dests.Count == 0) { _log(Lang.LogNoDest); h.Note = Lang.NoteNoDest; return; }

        // Engines other than PostgreSQL and MySQL get an empty string, not null, so they pass the
        // check below. The SQL Server branch of DumpAsync does not use the executable.
        string? dumpExe = c.Engine switch
        {
            DbEngine.PostgreSql => PgTool("pg_dump"),
            DbEngine.MySql => MyTool("mysqldump", c),
            _ => "",
        };
        if (dumpExe == null)
        {
            bool pg = c.Engine == DbEngine.PostgreSql;
            _log(pg ? Lang.LogNoPgDump : Lang.LogNoMysqldump);
            h.Note = pg ? Lang.NoteNoPgDump : Lang.NoteNoMysqldump;
            return;
        }

        var dbs = new List<string>();
        if (job.SelectionMode == DbSelectionMode.Specific)
            dbs = job.Databases.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
        else
        {
            // A failed enumeration is only logged; the job continues with no databases and so ends
            // unsuccessful.
            try { dbs = await ListDatabasesAsync(c, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log(string.Format(Lang.LogEnumFail, ErrorText.Localize(ex.Message)));
            }
        }
        if (dbs.Count == 0) _log(Lang.LogEnumWarn);
        // The database list is cut to the edition's limit, keeping the first entries in list
        // order.
        if (dbs.Count > License.MaxDatabases)
        {
            dbs = dbs.Take(License.MaxDatabases).ToList();
            _log(string.Format(Lang.LogLicDbLimit, License.MaxDatabases, License.EditionName));
        }

        var allowed = new List<Destination>();
        foreach (var d in dests)
        {
            // A plain-FTP destination of the Sftp type is always allowed. SFTP/FTPS and S3 depend
            // on the license, and all other types pass.
            bool ok = d.Type switch
            {
                DestinationType.Sftp => d.Protocol == FtpProtocol.Ftp || License.AllowFtpsSftp,
                DestinationType.S3 => License.AllowS3,
                _ => true,
            };
            if (ok) allowed.Add(d);
            else _log(string.Format(Lang.LogLicDestSkip, d.Display, License.EditionName));
        }

        int done = 0;
        bool partial = false;
        foreach (var db in dbs)
        {
            // Cancellation is checked between databases, so a cancel stops before the next dump
            // starts.
            ct.ThrowIfCancellationRequested();
            _log(string.Format(Lang.LogDumping, db));
            try
            {
                var r = await DumpAsync(job, dumpExe, db, Stem(job, db, h.Time), work, ct);
                if (!r.Success) { h.Objects.Add("✕ " + db); continue; }

                // Without archiving, a folder dump (PostgreSQL Directory format) cannot be
                // uploaded as one file, so files is null and the database is skipped.
                List<string>? files = job.ZipAfterDump ? await ArchiveAsync(job, r.OutputPath, work, ct)
                    : Directory.Exists(r.OutputPath) ? null : new List<string> { r.OutputPath };
                if (files == null) { _log(Lang.LogDirSkip); h.Objects.Add("✕ " + db); continue; }

                long size = files.Sum(SizeOf);
                _log(string.Format(Lang.LogDumpOk, db, Format.Size(size)));
                // storedAll must hold for every file on every destination. A single failed upload
                // marks the database failed and the job partial.
                bool storedAll = true;
                foreach (var f in files)
                {
                    bool storedAny = false;
                    foreach (var d in allowed)
                    {
                        bool ok = await StoreAsync(d, f, ct);
                        storedAll &= ok;
                        storedAny |= ok;
                    }
                    // A file is listed in the history if at least one destination accepted it.
                    if (storedAny) h.Files.Add(Path.GetFileName(f));
                    // The staged file is deleted after all upload attempts, whether or not they
                    // succeeded, so staging space is freed one database at a time.
                    File.Delete(f);
                    _log(string.Format(Lang.LogTempDeleted, f));
                }
                // Bytes are counted even when storing was incomplete.
                h.TotalBytes += size;
                if (storedAll) { done++; h.Objects.Add($"✓ {db} ({Format.Size(size)})"); }
                else { partial = true; h.Objects.Add("✕ " + db); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Other failures, including archive or SQL Server errors, mark only this database
                // and let the loop move on.
                _log(string.Format(Lang.LogDumpEx, db, ErrorText.Localize(ex.Message)));
                h.Objects.Add("✕ " + db);
            }
        }

        // Retention runs once per allowed destination after all databases, even if some dumps
        // failed.
        foreach (var d in allowed) await CleanupAsync(d, ct);

        h.DatabaseCount = done;
        // A job with no databases is never a success. Example: 3 of 3 stored gives true, 2 of 3
        // gives false.
        h.Success = dbs.Count > 0 && done == dbs.Count;
        // A storage failure takes priority over the plain count note.
        h.Note = partial ? Lang.PartialStoreFail : string.Format(Lang.NoteDbCount, done, dbs.Count);
    }

    private async Task<List<string>> ListDatabasesAsync(DbConnection c, CancellationToken ct)
    {
        switch (c.Engine)
        {
            case DbEngine.MySql:
                var mysql = MyTool("mysql", c) ?? throw new Exception(Lang.NoMysqlClient);
                return await MySqlEngine.ListDatabasesAsync(mysql, c, includeSystem: false, ct);
            case DbEngine.SqlServer:
                return await SqlServerEngine.ListDatabasesAsync(c, false, ct);
            default:
                var psql = PgTool("psql") ?? throw new Exception(Lang.NoPsql);
                // -tAc prints bare, unaligned rows, one name per line. The query skips templates,
                // databases that refuse connections and the postgres maintenance database.
                var r = await Run(PgPsi(psql, c, new[] { "-d", "postgres", "-tAc",
                    "SELECT datname FROM pg_database WHERE datallowconn AND NOT datistemplate AND datname <> 'postgres' ORDER BY datname" }), ct);
                if (r.code != 0) throw new Exception(r.stderr.Trim());
                // Trimming removes stray carriage returns and spaces, and blank lines are dropped.
                return r.stdout.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }

    /// <summary>The file stem: the database name made file-safe, plus the job's name pattern.</summary>
    private static string Stem(Job job, string db, DateTime t)
    {
        // Characters invalid in file names become underscores, so a name like "a/b" turns into
        // "a_b".
        foreach (var ch in Path.GetInvalidFileNameChars()) db = db.Replace(ch, '_');
        // The suffix decides how names repeat between runs. Timestamp gives name_yyyyMMdd_HHmmss
        // and never repeats. DayOfMonth gives name_dd and DayOfWeek gives a name like
        // sales_Monday, so same-named files are overwritten in local folders.
        return db + job.NamePattern switch
        {
            BackupNamePattern.Timestamp => t.ToString("_yyyyMMdd_HHmmss"),
            BackupNamePattern.DateOnly => t.ToString("_yyyyMMdd"),
            BackupNamePattern.DayOfMonth => t.ToString("_dd"),
            BackupNamePattern.DayOfWeek => "_" + t.DayOfWeek,
            _ => "",
        };
    }

    private async Task<DbResult> DumpAsync(Job job, string exe, string db, string stem, string work, CancellationToken ct)
    {
        var c = job.Connection;
        string path;
        switch (c.Engine)
        {
            case DbEngine.MySql:
                path = Path.Combine(work, stem + ".sql");
                // MySQL failures come back as a result; the SQL Server call reports failure by
                // throwing, which BackupAsync catches.
                var (ok, err) = await MySqlEngine.DumpAsync(exe, c, db, path, ct);
                if (!ok) { _log(string.Format(Lang.LogDumpFail, db, err)); return new DbResult(db, false, path, err); }
                break;
            case DbEngine.SqlServer:
                path = Path.Combine(work, stem + ".bak");
                await SqlServerEngine.BackupAsync(c, db, path, ct);
                break;
            default:
                // Custom format ("c", ".dump") is the fallback. Directory format ("d") has no
                // extension because pg_dump writes a folder at that path.
                var (fmt, ext) = job.Format switch
                {
                    DumpFormat.Plain => ("p", ".sql"),
                    DumpFormat.Directory => ("d", ""),
                    DumpFormat.Tar => ("t", ".tar"),
                    _ => ("c", ".dump"),
                };
                path = Path.Combine(work, stem + ext);
                // Extra dump arguments go between the format flags and the database name, which
                // must stay the final argument.
                var r = await Run(PgPsi(exe, c, new[] { "-F", fmt, "-f", path }
                    .Concat(SplitArgs(c.ExtraDumpArgs)).Append(db)), ct);
                if (r.code != 0)
                {
                    _log(string.Format(Lang.LogDumpFail, db, r.stderr.Trim()));
                    return new DbResult(db, false, path, r.stderr.Trim());
                }
                break;
        }
        _log(string.Format(Lang.LogDumpedFile, path, Format.Size(SizeOf(path))));
        // Vacuum runs only for PostgreSQL and only after a successful dump; its result does not
        // change the dump's success.
        if (c.Engine == DbEngine.PostgreSql && c.Vacuum != VacuumMode.None) await VacuumAsync(c, db, ct);
        return new DbResult(db, true, path, "", Path.GetFileName(path));
    }

    /// <summary>Maintenance after a good dump; its outcome is only logged.</summary>
    private async Task VacuumAsync(DbConnection c, string db, CancellationToken ct)
    {
        var psql = PgTool("psql");
        if (psql == null) { _log(Lang.LogVacuumNoPsql); return; }
        var cmd = c.Vacuum switch
        {
            VacuumMode.VacuumAnalyze => "VACUUM ANALYZE",
            VacuumMode.VacuumFull => "VACUUM FULL",
            _ => "VACUUM",
        };
        _log(string.Format(Lang.LogVacuum, db, cmd));
        var r = await Run(PgPsi(psql, c, new[] { "-d", db, "-c", cmd }), ct);
        _log(r.code == 0 ? string.Format(Lang.LogVacuumOk, db) : string.Format(Lang.LogVacuumFail, db, r.stderr.Trim()));
    }

    private async Task<List<string>> ArchiveAsync(Job job, string dump, string work, CancellationToken ct)
    {
        var name = Path.GetFileName(dump);
        // A folder keeps its full name as the stem, while a file drops its extension. For example,
        // sales_x.dump becomes sales_x.zip or sales_x.7z.
        var stem = Directory.Exists(dump) ? name : Path.GetFileNameWithoutExtension(dump);
        _log(string.Format(Lang.LogCompressing, name));
        long before = SizeOf(dump);
        List<string> files;
        // The in-process ZipFile path is used only for plain ZIP with no password and no
        // splitting; every other case needs 7za.
        if (job.ArchiveFormat == ArchiveFormat.Zip && !job.Encrypt && job.SplitVolumeMB <= 0)
        {
            var zip = Path.Combine(work, stem + ".zip");
            var level = job.ArchiveLevel switch
            {
                ArchiveLevel.None => CompressionLevel.NoCompression,
                ArchiveLevel.Lowest => CompressionLevel.Fastest,
                ArchiveLevel.Highest => CompressionLevel.SmallestSize,
                _ => CompressionLevel.Optimal,
            };
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                if (Directory.Exists(dump))
                    foreach (var f in Directory.GetFiles(dump, "*", SearchOption.AllDirectories))
                        za.CreateEntryFromFile(f, name + "/" + Path.GetRelativePath(dump, f).Replace('\\', '/'), level);
                else za.CreateEntryFromFile(dump, name, level);
            }
            files = new List<string> { zip };
        }
        else
        {
            var exe = SevenZa() ?? throw new Exception(Lang.Msg7zMissing);
            bool sevenZ = job.ArchiveFormat == ArchiveFormat.SevenZip;
            var archive = Path.Combine(work, stem + (sevenZ ? ".7z" : ".zip"));
            var args = new List<string> { "a", sevenZ ? "-t7z" : "-tzip", "-y" };
            args.Add(job.ArchiveLevel switch
            {
                ArchiveLevel.None => "-mx0",
                ArchiveLevel.Lowest => "-mx1",
                ArchiveLevel.Highest => "-mx9",
                _ => "-mx5",
            });
            if (job.Encrypt)
            {
                // For 7z, -mhe=on also encrypts the headers so file names are hidden. ZIP uses
                // AES-256 instead of the weaker default ZIP encryption.
                args.Add("-p" + job.ArchivePassword);
                args.Add(sevenZ ? "-mhe=on" : "-mem=AES256");
            }
            // Splitting makes 7za write archive.001, archive.002 and so on instead of a single
            // archive file.
            if (job.SplitVolumeMB > 0) args.Add($"-v{job.SplitVolumeMB}m");
            args.Add(archive);
            // The dump is given by bare name with the working directory set to its folder, so the
            // archive stores the name without the staging path.
            args.Add(name);
            args.AddRange(SplitArgs(job.ExtraArchiveArgs));
            var psi = Psi(exe, args);
            psi.WorkingDirectory = Path.GetDirectoryName(dump)!;
            // The priority comes from the job setting's enum name, which must match a
            // ProcessPriorityClass name or Enum.Parse throws.
            var r = await Run(psi, ct, Enum.Parse<ProcessPriorityClass>(job.CompressPriority.ToString()));
            if (r.code != 0) throw new Exception(string.Format(Lang.Msg7zCompressFail, r.code, r.stderr.Trim()));
            // Ordinal sorting puts the volumes in numeric order, .001 first, because the suffixes
            // are zero-padded to three digits.
            files = job.SplitVolumeMB > 0
                ? Directory.GetFiles(work, Path.GetFileName(archive) + ".*").Order(StringComparer.Ordinal).ToList()
                : new List<string> { archive };
        }
        long after = files.Sum(SizeOf);
        // The saving is relative to the original size. Example: 1000 bytes archived to 250 gives
        // 75; an empty dump gives 0 rather than dividing by zero.
        int pct = before > 0 ? (int)Math.Round(100.0 * (before - after) / before) : 0;
        _log(string.Format(Lang.LogCompressed, files[0], Format.Size(after), pct));
        return files;
    }

    private async Task<bool> StoreAsync(Destination d, string file, CancellationToken ct)
    {
        var name = Path.GetFileName(file);
        long len = new FileInfo(file).Length;
        try
        {
            if (d.Type == DestinationType.LocalFolder)
            {
                Directory.CreateDirectory(d.LocalPath);
                var target = Path.Combine(d.LocalPath, name);
                // An existing file of the same name is overwritten, which is how the repeating
                // name patterns rotate.
                File.Copy(file, target, true);
                _log(string.Format(Lang.LogSavedTo, target));
                return true;
            }
            var shown = d.Display.TrimEnd('/') + "/" + name;
            _log(string.Format(Lang.LogUploading, shown, Format.Size(len)));
            var sw = Stopwatch.StartNew();
            // Each engine returns the size it sees remotely after upload; SFTP reads it back from
            // the server's attributes.
            long remote = d.Type switch
            {
                DestinationType.Sftp when d.Protocol == FtpProtocol.Sftp => await Task.Run(() => SftpUpload(d, file), ct),
                DestinationType.Sftp => await FtpEngine.UploadAsync(d, file, ct),
                DestinationType.S3 => await S3Engine.UploadAsync(d, file, ct),
                DestinationType.Dropbox => await DropboxEngine.UploadAsync(d, file, ct),
                DestinationType.GoogleDrive => await GoogleDriveEngine.UploadAsync(d, file, ct),
                _ => await OneDriveEngine.UploadAsync(d, file, ct),
            };
            // A 1 ms floor avoids dividing by zero on very fast uploads. Example: 10 MB in 2 s is
            // reported as 5 MB/s.
            var speed = Format.Size((long)(len / Math.Max(sw.Elapsed.TotalSeconds, 0.001))) + "/s";
            _log(string.Format(Lang.LogUploadedTo, shown, Format.Size(len), speed));
            // A negative size means no size was returned to check, and the upload counts as good.
            if (remote < 0) return true;
            // A size mismatch fails this destination; BackupAsync then marks the database partial.
            if (remote != len)
            {
                _log(string.Format(Lang.LogVerifyFail, remote, len));
                return false;
            }
            _log(string.Format(Lang.LogVerifyOk, name));
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any failure other than cancellation is logged and reported as false, so one bad
            // destination does not stop the others.
            _log(string.Format(Lang.LogStoreFail, d.Display, ErrorText.Localize(ex.Message)));
            return false;
        }
    }

    /// <summary>Retention: deletes the destination's backup files older than its months and days.</summary>
    private async Task CleanupAsync(Destination d, CancellationToken ct)
    {
        // An unset days value counts as zero; with both months and days at zero or below,
        // retention is off.
        int days = d.RetentionDays ?? 0;
        if (d.RetentionMonths <= 0 && days <= 0) return;
        // Months and days add up. Example: 1 month and 10 days, run on the 20th, keeps files
        // written after the 10th of the previous month.
        var cutoff = DateTime.Now.AddMonths(-Math.Max(0, d.RetentionMonths)).AddDays(-Math.Max(0, days));
        if (d.Type == DestinationType.LocalFolder)
        {
            if (!Directory.Exists(d.LocalPath)) return;
            int n = 0;
            foreach (var f in Directory.GetFiles(d.LocalPath))
                if (IsBackupFile(Path.GetFileName(f)) && File.GetLastWriteTime(f) < cutoff) { File.Delete(f); n++; }
            _log(string.Format(Lang.LogLocalCleanup, n, d.LocalPath));
            return;
        }
        try
        {
            int n = d.Type switch
            {
                DestinationType.Sftp when d.Protocol == FtpProtocol.Sftp => await Task.Run(() => SftpCleanup(d, cutoff), ct),
                DestinationType.Sftp => await FtpEngine.CleanupAsync(d, cutoff, ct),
                DestinationType.S3 => await S3Engine.CleanupAsync(d, cutoff, ct),
                DestinationType.Dropbox => await DropboxEngine.CleanupAsync(d, cutoff, ct),
                DestinationType.GoogleDrive => await GoogleDriveEngine.CleanupAsync(d, cutoff, ct),
                _ => await OneDriveEngine.CleanupAsync(d, cutoff, ct),
            };
            _log(string.Format(Lang.LogCloudCleanup, n, d.Display));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log(string.Format(Lang.LogCloudCleanFail, d.Display, ex.Message)); }
    }

    // ---------------- SFTP ----------------

    private static string NormFp(string fp) =>
        fp.Trim().Replace("SHA256:", "", StringComparison.OrdinalIgnoreCase).TrimEnd('=');

    /// <summary>A connected SFTP client; with fingerprint checking on, a host key that differs from
    /// the one recorded for this host:port is refused.</summary>
    private static SftpClient SftpConnect(Destination d)
    {
        // With a passphrase the key file is opened encrypted; a missing password is sent as empty.
        AuthenticationMethod auth = d.AuthMode == SftpAuthMode.PrivateKey
            ? new PrivateKeyAuthenticationMethod(d.Username, string.IsNullOrEmpty(d.PrivateKeyPassphrase)
                ? new PrivateKeyFile(d.PrivateKeyPath)
                : new PrivateKeyFile(d.PrivateKeyPath, d.PrivateKeyPassphrase))
            : new PasswordAuthenticationMethod(d.Username, d.Password ?? "");
        int port = d.Port > 0 ? d.Port : 22;
        // The known fingerprint is tied to this host:port string, so a changed host or port counts
        // as a new server.
        var endpoint = $"{d.Host.Trim()}:{port}";
        var client = new SftpClient(new ConnectionInfo(d.Host.Trim(), port, d.Username, auth) { Timeout = TimeSpan.FromSeconds(20) });
        client.HostKeyReceived += (_, e) =>
        {
            var seen = e.FingerPrintSHA256;
            // The last seen key is recorded even with checking off, so it can be shown or stored
            // later.
            d.LastSeenFingerprint = seen;
            if (!d.SftpVerifyFingerprint) return;
            // Trust on first use: with no stored key, or one stored for another endpoint, the
            // current key is recorded and accepted.
            if (string.IsNullOrWhiteSpace(d.KnownHostFingerprint) || d.KnownHostFingerprintEndpoint != endpoint)
            {
                d.KnownHostFingerprint = seen;
                d.KnownHostFingerprintEndpoint = endpoint;
            }
            else if (NormFp(d.KnownHostFingerprint) != NormFp(seen)) e.CanTrust = false;
        };
        // The client is disposed if Connect throws, because callers only dispose clients they
        // receive.
        try { client.Connect(); }
        catch { client.Dispose(); throw; }
        return client;
    }

    private static string SftpDir(Destination d)
    {
        var dir = (d.RemoteDirectory ?? "").Trim().Replace('\\', '/');
        // Backslashes become slashes and a trailing slash is dropped. Empty means "." (the login
        // folder), and "/" stays "/". Example: " backups/ " gives "backups".
        return dir.Length > 1 ? dir.TrimEnd('/') : dir.Length == 0 ? "." : dir;
    }

    /// <summary>
    /// Trimming first stops "/" from doubling, so the root gives "/name" and "." gives "./name".
    /// </summary>
    private static string SftpPath(Destination d, string name) => SftpDir(d).TrimEnd('/') + "/" + name;

    private static long SftpUpload(Destination d, string file)
    {
        using var c = SftpConnect(d);
        var dir = SftpDir(d);
        // Each level is created in turn, since SFTP creates one directory at a time. Example:
        // "a/b" checks "./a" then "./a/b"; "/srv/x" checks "/srv" then "/srv/x".
        var path = dir.StartsWith('/') ? "" : ".";
        foreach (var seg in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path += "/" + seg;
            if (!c.Exists(path)) c.CreateDirectory(path);
        }
        var remote = SftpPath(d, Path.GetFileName(file));
        using (var fs = File.OpenRead(file)) c.UploadFile(fs, remote, true);
        // The size is read back from the server so StoreAsync can compare it with the local
        // length.
        return c.GetAttributes(remote).Size;
    }

    private static List<SftpFileInfo> SftpList(Destination d)
    {
        using var c = SftpConnect(d);
        return SftpList(c, d);
    }

    /// <summary>
    /// Only regular files with backup names are returned, newest first; a missing folder yields an
    /// empty list instead of an error.
    /// </summary>
    private static List<SftpFileInfo> SftpList(SftpClient c, Destination d)
    {
        if (!c.Exists(SftpDir(d))) return new List<SftpFileInfo>();
        return c.ListDirectory(SftpDir(d))
            .Where(f => f.IsRegularFile && IsBackupFile(f.Name))
            .Select(f => new SftpFileInfo(f.Name, f.FullName, f.Length, f.LastWriteTime))
            .OrderByDescending(f => f.Modified).ToList();
    }

    private static int SftpCleanup(Destination d, DateTime cutoff)
    {
        using var c = SftpConnect(d);
        // Listing and deleting share one connection; the returned count covers the files deleted.
        var old = SftpList(c, d).Where(f => f.Modified < cutoff).ToList();
        foreach (var f in old) c.DeleteFile(f.FullName);
        return old.Count;
    }

    private static bool SftpDownload(Destination d, string name, string local)
    {
        using var c = SftpConnect(d);
        var remote = SftpPath(d, name);
        // The remote file is checked first, so no empty local file is left behind for a missing
        // name.
        if (!c.Exists(remote)) return false;
        using var fs = File.Create(local);
        c.DownloadFile(remote, fs);
        return true;
    }

    // ---------------- restore ----------------

    private async Task RestoreAsync(Job job, string work, HistoryEntry h, CancellationToken ct)
    {
        var r = job.Restore;
        var c = job.Connection;
        // A restore with no items ends early without touching tools or the source.
        if (r.Items.Count == 0) { h.Note = Lang.NoteNoItems; return; }

        // Only the tools needed by the connection's engine are located; SQL Server needs none.
        string? pgRestore = null, psql = null, mysql = null;
        if (c.Engine == DbEngine.PostgreSql)
        {
            pgRestore = PgTool("pg_restore");
            psql = PgTool("psql");
            if (pgRestore == null || psql == null) { _log(Lang.LogNoRestoreTools); h.Note = Lang.NoteNoTools; return; }
        }
        else if (c.Engine == DbEngine.MySql && (mysql = MyTool("mysql", c)) == null)
        {
            _log(Lang.LogNoMysqlClient);
            h.Note = Lang.NoMysqlClient;
            return;
        }

        List<SftpFileInfo>? listing = null;
        var targets = new List<string>();
        foreach (var item in r.Items)
        {
            ct.ThrowIfCancellationRequested();
            // With no target given, the database is restored under its source name.
            var target = string.IsNullOrWhiteSpace(item.TargetDatabase) ? item.Database.Trim() : item.TargetDatabase.Trim();
            try
            {
                var name = item.File?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    // The source is listed at most once and the listing is reused for every later
                    // item with no file name.
                    listing ??= await ListSourceAsync(r.Source, ct);
                    // Later split volumes are excluded, so a split backup is chosen by its .001
                    // file. A match needs the database name followed by "_" or ".", and the newest
                    // such file wins.
                    name = listing.Where(f => !IsLaterVolume(f.Name)
                            && (f.Name.StartsWith(item.Database + "_", StringComparison.OrdinalIgnoreCase)
                             || f.Name.StartsWith(item.Database + ".", StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(f => f.Modified).FirstOrDefault()?.Name;
                }
                if (string.IsNullOrEmpty(name))
                {
                    _log(string.Format(Lang.LogNoFileForDb, item.Database));
                    h.Objects.Add("✕ " + target);
                    continue;
                }

                var file = await FetchAsync(r.Source, name, work, ct);
                // Counts the downloaded or local file plus any later volumes found next to it.
                h.TotalBytes += Volumes(file).Sum(SizeOf);
                var dump = await ExtractAsync(file, r, work, ct);

                _log(string.Format(Lang.LogEnsureDb, target));
                _log(string.Format(Lang.LogRestoring, Path.GetFileName(dump), target));
                switch (c.Engine)
                {
                    case DbEngine.MySql:
                        await MySqlEngine.RestoreAsync(mysql!, c, dump, target, ct);
                        break;
                    case DbEngine.SqlServer:
                        await SqlServerEngine.RestoreAsync(c, dump, target, ct);
                        break;
                    default:
                        // The ! operators hold because the engine checks above return early when
                        // these tools are missing.
                        await PgRestoreAsync(c, psql!, pgRestore!, dump, target, work, ct);
                        break;
                }
                _log(Lang.LogRestoreOk);
                _log(string.Format(Lang.LogRestoredOne, target));
                h.Objects.Add("✓ " + target);
                targets.Add(target);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed item is logged and marked; the loop continues with the next item.
                _log(string.Format(Lang.LogRestoreFail, ErrorText.Localize(ex.Message)));
                h.Objects.Add("✕ " + target);
            }
        }
        h.DatabaseCount = targets.Count;
        // Success requires every item to be restored; any skipped or failed item gives the count
        // note instead.
        h.Success = targets.Count == r.Items.Count;
        h.Note = h.Success ? string.Format(Lang.NoteRestored, string.Join(", ", targets))
            : string.Format(Lang.NoteDbCount, targets.Count, r.Items.Count);
    }

    private static async Task<List<SftpFileInfo>> ListSourceAsync(Destination d, CancellationToken ct) => d.Type switch
    {
        DestinationType.LocalFolder => !Directory.Exists(d.LocalPath) ? new List<SftpFileInfo>()
            : Directory.GetFiles(d.LocalPath).Where(f => IsBackupFile(Path.GetFileName(f))).Select(f => new FileInfo(f))
                .Select(f => new SftpFileInfo(f.Name, f.FullName, f.Length, f.LastWriteTime)).ToList(),
        DestinationType.Sftp when d.Protocol == FtpProtocol.Sftp => await Task.Run(() => SftpList(d), ct),
        DestinationType.Sftp => await FtpEngine.ListFilesAsync(d, ct),
        DestinationType.S3 => await S3Engine.ListFilesAsync(d, ct),
        DestinationType.Dropbox => await DropboxEngine.ListFilesAsync(d, ct),
        DestinationType.GoogleDrive => await GoogleDriveEngine.ListFilesAsync(d, ct),
        _ => await OneDriveEngine.ListFilesAsync(d, ct),
    };

    /// <summary>
    /// Plain FTP needs the full remote path built by FtpEngine; the other engines take only the
    /// file name.
    /// </summary>
    private static Task<bool> DownloadAsync(Destination d, string name, string local, CancellationToken ct) => d.Type switch
    {
        DestinationType.Sftp when d.Protocol == FtpProtocol.Sftp => Task.Run(() => SftpDownload(d, name, local), ct),
        DestinationType.Sftp => FtpEngine.DownloadAsync(d, FtpEngine.RemotePath(d, name), local, ct),
        DestinationType.S3 => S3Engine.DownloadByNameAsync(d, name, local, ct),
        DestinationType.Dropbox => DropboxEngine.DownloadByNameAsync(d, name, local, ct),
        DestinationType.GoogleDrive => GoogleDriveEngine.DownloadByNameAsync(d, name, local, ct),
        _ => OneDriveEngine.DownloadByNameAsync(d, name, local, ct),
    };

    /// <summary>The backup file on this machine: in the local folder, or downloaded into staging
    /// together with the later volumes of a split archive.</summary>
    private async Task<string> FetchAsync(Destination src, string name, string work, CancellationToken ct)
    {
        if (src.Type == DestinationType.LocalFolder)
        {
            // Local files are used in place rather than copied to staging.
            var path = Path.Combine(src.LocalPath, name);
            return File.Exists(path) ? path : throw new FileNotFoundException(path);
        }
        var dir = Path.Combine(work, "in");
        Directory.CreateDirectory(dir);
        var local = Path.Combine(dir, name);
        _log(string.Format(Lang.LogDownloading, name));
        if (!await DownloadAsync(src, name, local, ct)) throw new FileNotFoundException(name);
        // After the first volume, .002, .003 and so on are fetched until one download reports the
        // file missing; the suffix check is case-sensitive.
        if (name.EndsWith(".001", StringComparison.Ordinal))
            for (int i = 2; ; i++)
            {
                var part = name[..^3] + i.ToString("000");
                _log(string.Format(Lang.LogDownloading, part));
                // A failed download may leave an empty or partial file, so it is deleted before
                // the loop stops.
                if (!await DownloadAsync(src, part, Path.Combine(dir, part), ct)) { File.Delete(Path.Combine(dir, part)); break; }
            }
        return local;
    }

    private static IEnumerable<string> Volumes(string file)
    {
        yield return file;
        if (!file.EndsWith(".001", StringComparison.Ordinal)) yield break;
        // Yields each following volume while its file exists, stopping at the first gap.
        for (int i = 2; File.Exists(file[..^3] + i.ToString("000")); i++) yield return file[..^3] + i.ToString("000");
    }

    /// <summary>The dump inside an archive (a .dump/.sql/.tar/.bak file or a Directory-format
    /// folder); any other file is the dump itself.</summary>
    private async Task<string> ExtractAsync(string file, RestoreSource r, string work, CancellationToken ct)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // Only .zip, .7z and first split volumes are unpacked; everything else is loaded as is.
        if (ext is not (".zip" or ".7z" or ".001")) return file;
        _log(Lang.LogExtracting);
        // Each extraction gets its own subfolder, so several items in one restore do not mix
        // files.
        var outDir = Path.Combine(work, "x_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(outDir);
        // Encrypted ZIPs and all 7z or split archives go through 7za, because ZipFile cannot read
        // them.
        if (ext == ".zip" && !r.Decrypt) ZipFile.ExtractToDirectory(file, outDir);
        else
        {
            var exe = SevenZa() ?? throw new Exception(Lang.Msg7zMissing);
            // The -p switch is always given and is empty when decryption is off.
            var res = await Run(Psi(exe, new[] { "x", "-y", "-o" + outDir, "-p" + (r.Decrypt ? r.Password : ""), file }), ct);
            if (res.code != 0) throw new Exception(string.Format(Lang.Msg7zExtractFail, res.code, res.stderr.Trim()));
        }
        // The first file with a dump extension found anywhere in the output is used.
        var dump = Directory.GetFiles(outDir, "*", SearchOption.AllDirectories)
            .FirstOrDefault(f => DumpExts.Contains(Path.GetExtension(f).ToLowerInvariant()));
        if (dump != null) return dump;
        var toc = Directory.GetFiles(outDir, "toc.dat", SearchOption.AllDirectories).FirstOrDefault();
        // Failing that, the folder holding toc.dat is taken as a Directory-format dump, which
        // pg_restore accepts as a folder.
        return toc != null ? Path.GetDirectoryName(toc)! : throw new Exception(Lang.Msg7zEmpty);
    }

    /// <summary>Creates the target when missing, then psql for a plain dump, pg_restore for the
    /// others.</summary>
    private static async Task PgRestoreAsync(DbConnection c, string psql, string pgRestore, string dump,
        string target, string work, CancellationToken ct)
    {
        var ensure = Path.Combine(work, "ensure.sql");
        await File.WriteAllTextAsync(ensure,
            "SELECT format('CREATE DATABASE %I', :'db') WHERE NOT EXISTS " +
            "(SELECT 1 FROM pg_database WHERE datname = :'db') \\gexec\n", ct);
        // ON_ERROR_STOP makes psql exit with a nonzero code on a failed statement, so the error is
        // caught below.
        var r = await Run(PgPsi(psql, c, new[] { "-d", "postgres", "-v", "ON_ERROR_STOP=1", "-v", "db=" + target, "-f", ensure }), ct);
        if (r.code != 0) throw new Exception(r.stderr.Trim());

        // Plain .sql dumps are fed to psql. Other formats go to pg_restore with --clean
        // --if-exists, which drops existing objects before recreating them.
        r = dump.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
            ? await Run(PgPsi(psql, c, new[] { "-v", "ON_ERROR_STOP=1", "-d", target, "-f", dump }), ct)
            : await Run(PgPsi(pgRestore, c, new[] { "--clean", "--if-exists", "-d", target, dump }), ct);
        if (r.code != 0) throw new Exception(r.stderr.Trim());
    }
}

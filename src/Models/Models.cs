/*
 * Defines the enums and data classes that make up a job: connection and database selection, dump
 * and archive settings, destinations, schedule, notification addresses and run history. Job and
 * HistoryEntry are serialized into the config. Properties marked JsonIgnore, such as NextRun,
 * IsRunning and the display strings, exist only at runtime. ScheduleSummary and LastStatusGlyph
 * turn schedule and history into list text, and Format.Size renders byte counts for history rows.
 */
using System.Text.Json.Serialization;
using PgBackup.Services;

namespace PgBackup.Models;

public enum DestinationType { LocalFolder, Sftp, S3, Dropbox, GoogleDrive, OneDrive }
public enum SftpAuthMode { Password, PrivateKey }
public enum ScheduleFrequency { Disabled, Daily, Weekly }
public enum ArchiveFormat { Zip, ZipSevenZip, SevenZip }

public enum BackupNamePattern
{
    Timestamp,
    DateOnly,
    DayOfMonth,
    DayOfWeek,
    NameOnly
}

public enum ArchiveLevel { None, Lowest, Normal, Highest }
public enum CompressPriority { Idle, BelowNormal, Normal, AboveNormal, High }

public enum FtpProtocol { Sftp, Ftp, Ftps }

public enum DbEngine { PostgreSql, SqlServer, MySql }
public enum DbSelectionMode { AllNonSystem, Specific }
public enum DumpFormat { Custom, Plain, Directory, Tar }
public enum JobKind { Backup, Restore }
public enum VacuumMode { None, Vacuum, VacuumAnalyze, VacuumFull }

public sealed class Job
{
    /// <summary>
    /// 32 hex digits without dashes; the worker keys its schedule dictionaries by it, so it must
    /// stay the same across saves.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Job";
    public JobKind Kind { get; set; } = JobKind.Backup;
    public RestoreSource Restore { get; set; } = new();

    // 数据库连接
    public DbConnection Connection { get; set; } = new();
    public DbSelectionMode SelectionMode { get; set; } = DbSelectionMode.Specific;
    public List<string> Databases { get; set; } = new();

    // 备份选项
    public Job WithConnection(DbConnection c) {
        // MemberwiseClone is shallow: the copy shares Destinations, Databases, History and every
        // other list or object with the original, and only Connection is replaced.
        var copy = (Job)MemberwiseClone();
        copy.Connection = c;
        return copy;
    }

    public DumpFormat Format { get; set; } = DumpFormat.Custom;
    public bool ZipAfterDump { get; set; } = true;
    public ArchiveFormat ArchiveFormat { get; set; } = ArchiveFormat.Zip;
    public ArchiveLevel ArchiveLevel { get; set; } = ArchiveLevel.Normal;
    public CompressPriority CompressPriority { get; set; } = CompressPriority.Normal;
    public string ExtraArchiveArgs { get; set; } = "";
    /// <summary>
    /// Read and written through ProtectedStringConverter rather than the default string handling.
    /// </summary>
    [JsonConverter(typeof(ProtectedStringConverter))] public string ArchivePassword { get; set; } = "";
    public BackupNamePattern NamePattern { get; set; } = BackupNamePattern.Timestamp;
    public int SplitVolumeMB { get; set; } = 0;
    public bool Encrypt { get; set; } = false;

    // 存储目标
    public List<Destination> Destinations { get; set; } = new();
    /// <summary>
    /// AppState.Load copies these into a LocalFolder destination and into each destination's
    /// missing RetentionDays.
    /// </summary>
    public string OutputDirectory { get; set; } = "";   // legacy
    public int RetentionDays { get; set; } = 14;        // legacy

    // 计划
    public bool ScheduleEnabled { get; set; } = false;
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Daily;
    public string ScheduleTime { get; set; } = "03:00";
    public int IntervalHours { get; set; } = 24;
    public int IntervalMinutes { get; set; } = 0;
    /// <summary>
    /// When null, AppState.Load derives it from ScheduleTime and resets the interval to 24 hours
    /// and 0 minutes.
    /// </summary>
    public DateTime? FirstRun { get; set; } = null;
    public List<DayOfWeek> RunDays { get; set; } = new() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
    public bool WindowEnabled { get; set; } = false;
    public string WindowStart { get; set; } = "00:00";
    public string WindowEnd { get; set; } = "23:59";
    public List<int> MonthDays { get; set; } = new();
    public bool MonthDaysOnly { get; set; } = false;
    public DayOfWeek ScheduleDay { get; set; }

    // 通知
    public bool NotifyTray { get; set; } = true;
    public bool EmailEnabled { get; set; } = false;
    public string EmailOnSuccess { get; set; } = "";
    public string EmailOnFailure { get; set; } = "";

    public List<HistoryEntry> History { get; set; } = new();

    /// <summary>
    /// Not saved, so it is null after every load until something computes it.
    /// </summary>
    [JsonIgnore] public DateTime? NextRun { get; set; }

    [JsonIgnore] public bool IsRunning { get; set; }

    public override string ToString() => Name;

    [JsonIgnore]
    public string ScheduleSummary
    {
        get
        {
            // Restore jobs always show the restore label, adding the next start only when
            // scheduled with a known NextRun; backup jobs show not scheduled, scheduled, or the
            // next start.
            if (Kind == JobKind.Restore)
            {
                if (!ScheduleEnabled || NextRun == null) return Lang.JobTypeRestore;
                return Lang.JobTypeRestore + " · " + string.Format(Lang.JobNextStart, NextRun.Value.ToString(Lang.DateShortFmt));
            }
            if (!ScheduleEnabled) return Lang.JobNotScheduled;
            if (NextRun == null) return Lang.JobScheduled;
            return string.Format(Lang.JobNextStart, NextRun.Value.ToString(Lang.DateShortFmt));
        }
    }

    [JsonIgnore]
    public string LastStatusGlyph =>
        History.Count == 0 ? "•" : (History[^1].Success ? "✓" : "!");
}

public sealed class HistoryEntry
{
    /// <summary>
    /// Local time at construction; the worker uses it to name the run's log file.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public bool Success { get; set; }
    public int DatabaseCount { get; set; }
    public long TotalBytes { get; set; }
    public double DurationSec { get; set; }
    public string Note { get; set; } = "";
    public List<string> Objects { get; set; } = new();
    public string LogFile { get; set; } = "";
    public List<string> Files { get; set; } = new();

    [JsonIgnore] public string SizeText => Format.Size(TotalBytes);
}

public static class Format
{
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, keeping up to two decimals:
    /// 1536 gives "1.5 KB", and 2^50 bytes stays "1024 TB". Negative counts skip the loop and print
    /// in bytes.
    /// </summary>
    public static string Size(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {u[i]}";
    }
}

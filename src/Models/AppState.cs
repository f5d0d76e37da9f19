/*
 * Holds the persisted configuration as one JSON document under the common application data folder:
 * jobs, SMTP settings, language, temp folder and license fields. Load first copies the config from
 * the second folder if only that one exists. It then deserializes the file and fills newer job
 * fields from older ones. Before returning, it passes the temp folder and license values to
 * BackupService and License. Save writes the object back indented, with enums as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PgBackup.Services;

namespace PgBackup.Models;

public sealed class AppState
{
    /// <summary>
    /// Shared by Load and Save so enums are written as names; the string enum converter also
    /// accepts integer values when reading by default.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public List<Job> Jobs { get; set; } = new();

    [JsonIgnore]
    public static string ConfigPath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolneLor", "config.json");

    static string LegacyConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PgBackup", "config.json");

    public string PgBinDirectory { get; set; } = "";
    public SmtpSettings Smtp { get; set; } = new();
    public string Language { get; set; } = "zh";

    public string TempDir { get; set; } = "";

    public string LicenseKey { get; set; } = "";
    public string ActivationTicket { get; set; } = "";
    public DateTime? TrialStart { get; set; }

    public string LastDownloadDir { get; set; } = "";

    /// <summary>Defaults when no config exists; an unreadable or invalid one throws, so that no
    /// caller runs on empty defaults or saves them over it.</summary>
    public static AppState Load()
    {
        // The copy runs only when the main file is missing, so an existing config is never
        // overwritten; the second file stays in place.
        if (!File.Exists(ConfigPath) && File.Exists(LegacyConfigPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.Copy(LegacyConfigPath, ConfigPath);
        }
        if (File.Exists(ConfigPath))
        {
            var json = File.ReadAllText(ConfigPath);
            var s = JsonSerializer.Deserialize<AppState>(json, Opts);
            if (s != null) {
                foreach (var j in s.Jobs) {
                    // A job with no destinations but an OutputDirectory gets one LocalFolder
                    // destination pointing there, so backups keep going to the same folder.
                    if (j.Destinations.Count == 0 && !string.IsNullOrWhiteSpace(j.OutputDirectory))
                        j.Destinations.Add(new Destination {
                            Type = DestinationType.LocalFolder,
                            LocalPath = j.OutputDirectory
                        });
                    // Without FirstRun the schedule becomes daily at ScheduleTime from today:
                    // "03:00" gives today 03:00 with a 24 h interval. If ScheduleTime doesn't
                    // parse, t stays zero and FirstRun is today at midnight.
                    if (j.FirstRun is null) {
                        TimeSpan.TryParse(j.ScheduleTime, out var t);
                        j.FirstRun = DateTime.Today + t;
                        j.IntervalHours   = 24;
                        j.IntervalMinutes = 0;
                        if (j.Frequency == ScheduleFrequency.Weekly)
                            j.RunDays = new List<DayOfWeek> { j.ScheduleDay };
                    }
                    foreach (var d in j.Destinations) {
                        // Only destinations without their own retention take the job's value,
                        // which defaults to 14.
                        d.RetentionDays ??= j.RetentionDays;
                    }
                    var r = j.Restore;
                    // A restore with no items but one remembered file becomes a Source plus one
                    // item; without a TargetDatabase only the Source is set.
                    if (r.Items.Count == 0 && (!string.IsNullOrEmpty(r.RemoteFile) || !string.IsNullOrEmpty(r.LocalFile))) {
                        if (r.FromSftp && !string.IsNullOrEmpty(r.Sftp.Host)) {
                            r.Source = r.Sftp;
                            // Backslashes become slashes first so GetFileName takes the last
                            // segment on any platform: "dir\db.dump" gives "db.dump".
                            var remote = Path.GetFileName(r.RemoteFile.Replace('\\', '/'));
                            if (!string.IsNullOrEmpty(r.TargetDatabase)) r.Items.Add(new RestoreItem { Database = r.TargetDatabase, File = remote });
                        } else if (!r.FromSftp && !string.IsNullOrEmpty(r.LocalFile)) {
                            r.Source = new Destination { Type = DestinationType.LocalFolder, LocalPath = Path.GetDirectoryName(r.LocalFile) ?? "" };
                            if (!string.IsNullOrEmpty(r.TargetDatabase)) r.Items.Add(new RestoreItem { Database = r.TargetDatabase, File = Path.GetFileName(r.LocalFile) });
                        }
                    }
                    // An empty or null day list means every day of the week.
                    if (j.RunDays == null || j.RunDays.Count == 0)
                        j.RunDays = new() { DayOfWeek.Monday,DayOfWeek.Tuesday,DayOfWeek.Wednesday,
                                            DayOfWeek.Thursday,DayOfWeek.Friday,DayOfWeek.Saturday,DayOfWeek.Sunday };
                }
                // Set only in memory; it reaches the file only when something calls Save.
                s.TrialStart ??= DateTime.Today;
                BackupService.ApplyTempDir(s.TempDir);
                License.Init(s.LicenseKey, s.TrialStart, s.ActivationTicket);
                return s;
            }
        }
        // Reached when no config file exists; these defaults skip ApplyTempDir and License.Init.
        return new AppState();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // Replaces the whole file, so anything saved by another process since this instance was
        // loaded is lost.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Opts));
    }
}

/*
 * Unit tests for rules that need no database server: schedule calculation, loading and upgrading
 * the config file, report email text, argument splitting and backup file recognition. Sched builds
 * an enabled hourly job whose first run is at 03:00, and each schedule case adjusts it through the
 * callback. The config test writes straight to AppState.ConfigPath, so it replaces whatever config
 * is stored there.
 */
using System.Text.Json;
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

public class RuleTests
{
    private static Job Sched(Action<Job> set)
    {
        // Every schedule case starts from the same job, and set then overrides only the fields
        // that case needs.
        var j = new Job { ScheduleEnabled = true, FirstRun = new DateTime(2026, 6, 1, 3, 0, 0), IntervalHours = 1 };
        set(j);
        return j;
    }

    [Fact]
    public void ScheduleCalc_follows_interval_days_window_and_month_days()
    {
        // Interval: the first slot strictly after from.
        Assert.Equal(new DateTime(2026, 6, 1, 11, 0, 0),
            ScheduleCalc.ComputeNextRun(Sched(_ => { }), new DateTime(2026, 6, 1, 10, 10, 0)));
        // Starting exactly on a slot at 10:00 still gives the following slot, 11:00.
        Assert.Equal(new DateTime(2026, 6, 1, 11, 0, 0),
            ScheduleCalc.ComputeNextRun(Sched(_ => { }), new DateTime(2026, 6, 1, 10, 0, 0)));
        // Run days: 2026-06-01 is a Monday, so a Wednesday-only job waits two days.
        Assert.Equal(new DateTime(2026, 6, 3, 0, 0, 0),
            ScheduleCalc.ComputeNextRun(Sched(j => j.RunDays = new() { DayOfWeek.Wednesday }), new DateTime(2026, 6, 1, 10, 10, 0)));
        // A window across midnight accepts 23:00 and 01:00, not 03:00 to 21:00.
        var night = Sched(j => { j.WindowEnabled = true; j.WindowStart = "22:00"; j.WindowEnd = "02:00"; });
        // Starting at 03:30, the hourly slots up to 21:00 all fall outside the window, so the
        // first accepted slot is 22:00 the same day.
        Assert.Equal(new DateTime(2026, 6, 1, 22, 0, 0), ScheduleCalc.ComputeNextRun(night, new DateTime(2026, 6, 1, 3, 30, 0)));
        // Starting at 00:30, the 01:00 slot lies inside the window that wraps past midnight.
        Assert.Equal(new DateTime(2026, 6, 2, 1, 0, 0), ScheduleCalc.ComputeNextRun(night, new DateTime(2026, 6, 2, 0, 30, 0)));
        // Month days: the 15th, or the last day of a 30-day month through LastDayOfMonth.
        var monthly = Sched(j => { j.IntervalHours = 24; j.MonthDaysOnly = true; j.MonthDays = new() { 15, ScheduleCalc.LastDayOfMonth }; });
        // A 24-hour interval keeps the 03:00 time of day. Starting from the 2nd, the 15th is the
        // next listed day.
        Assert.Equal(new DateTime(2026, 6, 15, 3, 0, 0), ScheduleCalc.ComputeNextRun(monthly, new DateTime(2026, 6, 2)));
        // Starting after the 15th, LastDayOfMonth resolves to the 30th in this 30-day month.
        Assert.Equal(new DateTime(2026, 6, 30, 3, 0, 0), ScheduleCalc.ComputeNextRun(monthly, new DateTime(2026, 6, 16)));
        // Disabled jobs have no next run.
        Assert.Null(ScheduleCalc.ComputeNextRun(Sched(j => j.ScheduleEnabled = false), DateTime.Now));
    }

    [Fact]
    public void AppState_Load_upgrades_an_old_config_and_refuses_a_broken_one()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppState.ConfigPath)!);
        // The JSON uses the older layout: output folder and retention on the job itself, a
        // Frequency with day and time, and a restore that points at a single LocalFile.
        File.WriteAllText(AppState.ConfigPath, """
        { "Language": "en", "Jobs": [ {
            "Name": "old", "OutputDirectory": "/srv/backups", "RetentionDays": 7,
            "Frequency": "Weekly", "ScheduleDay": "Tuesday", "ScheduleTime": "04:30", "IntervalHours": 6,
            "Restore": { "FromSftp": false, "LocalFile": "/srv/backups/sales_1.zip", "TargetDatabase": "sales" } } ] }
        """);

        var s = AppState.Load();

        var j = Assert.Single(s.Jobs);
        var d = Assert.Single(j.Destinations);
        // OutputDirectory and RetentionDays become one local folder destination.
        Assert.Equal((DestinationType.LocalFolder, "/srv/backups", 7), (d.Type, d.LocalPath, d.RetentionDays));
        // ScheduleTime 04:30 becomes a first run at 04:30 today. Weekly becomes a 24-hour interval
        // limited to Tuesday, which replaces the old IntervalHours of 6.
        Assert.Equal(DateTime.Today.AddHours(4.5), j.FirstRun);
        Assert.Equal(24, j.IntervalHours);
        Assert.Equal(new[] { DayOfWeek.Tuesday }, j.RunDays);
        // LocalFile is split into the source folder and an item holding the file name. The old
        // TargetDatabase becomes the item's Database.
        Assert.Equal("/srv/backups", j.Restore.Source.LocalPath);
        var item = Assert.Single(j.Restore.Items);
        Assert.Equal(("sales", "sales_1.zip"), (item.Database, item.File));
        // A config with no trial start gets today's date on load.
        Assert.Equal(DateTime.Today, s.TrialStart);

        // A config cut off mid-write is an error, not an empty set of jobs.
        File.WriteAllText(AppState.ConfigPath, "{ \"Language\": \"en\", \"Jobs\": [ { \"Name\": \"ol");
        Assert.ThrowsAny<JsonException>(() => AppState.Load());
    }

    [Fact]
    public void Report_body_lists_each_object_with_size_and_destinations()
    {
        Lang.Init("en");
        var job = new Job { Name = "nightly", Destinations = { new Destination(), new Destination { Type = DestinationType.S3 } } };
        var h = new HistoryEntry { Success = true, DatabaseCount = 1, Objects = { "✓ sales (12 MB)", "✕ hr" } };

        var body = EmailService.BuildReportBody(job, h);

        // Each object line is read as its mark, name and size. Destination types are printed as
        // Folder and S3, joined in quotes.
        Assert.Contains("sales Database backup: 12 MB \"Folder, S3\" - success", body);
        Assert.Contains("hr Database backup: failed", body);
        Assert.Equal("Success on job \"nightly\"", EmailService.BuildSubject(job, h));
    }

    [Fact]
    public void SplitArgs_splits_on_whitespace_and_keeps_quoted_parts()
    {
        // Runs of spaces and tabs separate the arguments. Double quotes keep "a b" together as one
        // argument and are removed from it.
        Assert.Equal(new[] { "--no-owner", "-T", "a b", "x" }, BackupService.SplitArgs("  --no-owner  -T \"a b\"\tx "));
        Assert.Empty(BackupService.SplitArgs(""));
    }

    [Fact]
    public void IsBackupFile_knows_dump_archive_and_volume_names()
    {
        // Extensions are matched regardless of case, as a.ZIP shows. A three-digit volume number
        // from 001 upward is accepted after .7z or .zip.
        foreach (var yes in new[] { "a.ZIP", "a.7z", "a.dump", "a.sql", "a.tar", "a.bak", "a.7z.001", "a.7z.002", "a.zip.013" })
            Assert.True(BackupService.IsBackupFile(yes), yes);
        // A bare .000 extension, a name that is only zip, and .tmp after .zip are all rejected.
        foreach (var no in new[] { "a.txt", "a.log", "a.000", "zip", "a.zip.tmp" })
            Assert.False(BackupService.IsBackupFile(no), no);
    }
}

/*
 * Runs scheduled jobs as a hosted background service. Every 30 seconds TickAsync reloads the
 * config, finds enabled jobs whose next-run time has passed, and runs them one at a time through
 * BackupService. _nextRun and _lastRun keep per-job times in memory across ticks, keyed by job Id.
 * After each run the log lines go to a per-run file, the history entry is added to a freshly
 * loaded config, and an email report goes out if enabled.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Service;

public sealed class BackupWorker : BackgroundService
{
    private readonly ILogger<BackupWorker> _logger;
    /// <summary>
    /// Cached next start per job Id; DateTime.MaxValue means no upcoming run.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextRun = new();
    /// <summary>
    /// Time of each job's last trigger, so one job can't fire twice within a minute.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastRun = new();

    public BackupWorker(ILogger<BackupWorker> logger) => _logger = logger;

    static readonly string LogFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolneLor", "service.log");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // SafeLoad keeps a broken config from stopping startup; the language then comes from the
        // defaults.
        Lang.Init(SafeLoad().Language);
        WriteLog(string.Format(Lang.WkStarted, AppState.ConfigPath));
        InitNextRuns();

        // The first tick comes 30 s after start, so a job due at startup waits up to that long.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                // Only cancellation leaves the loop; any other tick failure is logged and the next
                // tick tries again.
                try { await TickAsync(stoppingToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { WriteLog(string.Format(Lang.WkTickError, ex.Message)); }
            }
        }
        catch (OperationCanceledException) { }
        WriteLog(Lang.WkStopping);
    }

    private void InitNextRuns()
    {
        var state = SafeLoad();
        var now = DateTime.Now;
        foreach (var job in state.Jobs)
        {
            if (!job.ScheduleEnabled) continue;
            // MaxValue is never reached by the clock, so a job without a computable next run stays
            // idle.
            _nextRun[job.Id] = ScheduleCalc.ComputeNextRun(job, now) ?? DateTime.MaxValue;
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // A config that can't be read fails the tick (logged); the due jobs run on a later one.
        var state = AppState.Load();
        var now = DateTime.Now;

        foreach (var job in state.Jobs)
        {
            // Dropping the entry makes a re-enabled job recompute its start.
            if (!job.ScheduleEnabled) { _nextRun.Remove(job.Id); continue; }

            // Jobs added or enabled after startup get their first time here; an existing entry
            // stays until the job runs or is disabled.
            if (!_nextRun.TryGetValue(job.Id, out var next))
            {
                next = ScheduleCalc.ComputeNextRun(job, now) ?? DateTime.MaxValue;
                _nextRun[job.Id] = next;
            }

            var last = _lastRun.TryGetValue(job.Id, out var l) ? l : DateTime.MinValue;
            // Example: with next at 03:00, a tick at 03:00:20 runs the job, and the following time
            // is computed from 03:01:20 so the 03:00 slot isn't picked again.
            if (now >= next && (now - last).TotalMinutes >= 1)
            {
                _lastRun[job.Id] = now;
                // Awaited inline, so jobs due in the same tick run one after another and a long
                // run delays later ticks.
                await RunJobAsync(state, job, ct);
                _nextRun[job.Id] = ScheduleCalc.ComputeNextRun(job, now.AddMinutes(1)) ?? DateTime.MaxValue;
            }
        }
    }

    private async Task RunJobAsync(AppState state, Job job, CancellationToken ct)
    {
        WriteLog(string.Format(Lang.WkTrigger, job.Name, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        var capture = new List<string>();
        // Each message goes to the service log at once, and into capture with a time prefix and
        // leading whitespace trimmed.
        var service = new BackupService(state, m => { WriteLog(m); capture.Add($"[{DateTime.Now:HH:mm:ss}] {m.TrimStart()}"); });
        var h = await service.RunJobAsync(job, ct);

        try
        {
            // Written only when the run produced messages; an I/O failure is swallowed and leaves
            // h.LogFile as it was.
            if (capture.Count > 0)
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SolneLor", "logs");
                Directory.CreateDirectory(dir);
                var nm = job.Name;
                // Makes the job name usable in a file name: "a/b" becomes "a_b".
                foreach (var c in Path.GetInvalidFileNameChars()) nm = nm.Replace(c, '_');
                var file = Path.Combine(dir, $"{h.Time:yyyyMMdd_HHmmss}_{nm}.log");
                File.WriteAllLines(file, capture);
                h.LogFile = file;
            }
        }
        catch { }

        try
        {
            // Reloading keeps config edits made while the job ran; if the job was deleted
            // meanwhile, its entry is dropped.
            var fresh = AppState.Load();
            var realJob = fresh.Jobs.FirstOrDefault(x => x.Id == job.Id);
            if (realJob != null)
            {
                realJob.History.Add(h);
                // Keeps the newest 100 entries: at 101 the oldest is removed.
                if (realJob.History.Count > 100)
                    realJob.History.RemoveRange(0, realJob.History.Count - 100);
                fresh.Save();
            }
        }
        catch (Exception e) { WriteLog(string.Format(Lang.WkSaveHistFail, e.Message)); }

        // Uses the job's email settings as loaded at tick start; CancellationToken.None lets the
        // send finish even while the service stops.
        if (job.EmailEnabled)
        {
            var to = h.Success ? job.EmailOnSuccess : job.EmailOnFailure;
            try
            {
                await EmailService.SendAsync(state.Smtp, to,
                    EmailService.BuildSubject(job, h),
                    EmailService.BuildReportBody(job, h, null),
                    CancellationToken.None, h.LogFile);
                WriteLog(string.Format(Lang.LogMailSent, to));
            }
            catch (Exception e) { WriteLog(string.Format(Lang.LogMailFail, e.Message)); }
        }
    }

    private AppState SafeLoad()
    {
        // The default AppState has no jobs, so nothing gets scheduled from it.
        try { return AppState.Load(); }
        catch (Exception e) { WriteLog(string.Format(Lang.WkTickError, e.Message)); return new AppState(); }
    }

    private void WriteLog(string msg)
    {
        _logger.LogInformation(msg);
        // File errors are swallowed so logging never fails the caller; the host logger has already
        // received the message.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}

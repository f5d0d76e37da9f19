/*
 * Runs the background worker end to end against the config file. RunWorker serializes the state to
 * AppState.ConfigPath and starts BackupWorker. It then rereads and deserializes the file once a
 * second until the done predicate holds or 120 seconds pass, and stops the worker in either case.
 * Scheduled enables a job and makes it due five seconds from now.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using PgBackup.Models;
using PgBackup.Service;

namespace PgBackup.Tests;

public class WorkerTests
{
    /// <summary>
    /// The string enum converter writes and reads enum values as their names in the config JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>Writes the config the service reads, runs the worker until the job's history
    /// is saved back, and returns the saved state.</summary>
    public static AppState RunWorker(AppState state, Func<AppState, bool> done)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppState.ConfigPath)!);
        File.WriteAllText(AppState.ConfigPath, JsonSerializer.Serialize(state, Json));
        var worker = new BackupWorker(NullLogger<BackupWorker>.Instance);
        worker.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        try
        {
            // The file is reread every second, and a TimeoutException is thrown if done never
            // holds within 120 seconds.
            for (var until = DateTime.Now.AddSeconds(120); DateTime.Now < until; Thread.Sleep(1000))
            {
                var saved = JsonSerializer.Deserialize<AppState>(File.ReadAllText(AppState.ConfigPath), Json)!;
                if (done(saved)) return saved;
            }
            throw new TimeoutException("the job did not run");
        }
        finally { worker.StopAsync(CancellationToken.None).GetAwaiter().GetResult(); }
    }

    public static Job Scheduled(Job job)
    {
        job.ScheduleEnabled = true;
        // A first run five seconds away gives the worker time to start before the job falls due.
        job.FirstRun = DateTime.Now.AddSeconds(5);
        return job;
    }

    [Fact]
    public void A_job_due_within_a_minute_runs_and_its_history_and_log_are_saved()
    {
        H.PgDb("pgb_worker", "w");
        var dir = H.TempDir();
        var state = new AppState { Language = "en", Jobs = { Scheduled(H.PgJob(dir, "pgb_worker")) } };

        var saved = RunWorker(state, s => s.Jobs[0].History.Count > 0);

        var h = Assert.Single(saved.Jobs[0].History);
        Assert.True(h.Success, h.Note);
        Assert.Single(Directory.GetFiles(dir, "pgb_worker_*.zip"));
        // The history entry points to a log file written for the run, which must contain the dump
        // line.
        Assert.True(File.Exists(h.LogFile));
        Assert.Contains("Dumping pgb_worker", File.ReadAllText(h.LogFile));
    }
}

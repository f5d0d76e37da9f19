/*
 * Creates PostgreSQL and MySQL test databases by piping SQL to the psql and mysql clients. It also
 * builds connections and jobs that point at the local servers, and runs a job through
 * BackupService after setting License and Lang. The assembly attribute makes tests run one at a
 * time, because they share fixed database names, the cloud store folder and process-wide License
 * and Lang setup.
 */
using System.Diagnostics;
using PgBackup.Models;
using PgBackup.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PgBackup.Tests;

/// <summary>The local servers that tests/run.sh starts, and small helpers around them.</summary>
public static class H
{
    /// <summary>
    /// One password serves the PostgreSQL and MySQL accounts and the SSH user in MySqlSshTests.
    /// </summary>
    public const string Pw = "Secret_pw1";

    public static DbConnection Pg() => new()
    {
        Engine = DbEngine.PostgreSql, Host = "127.0.0.1", Port = 5432, Username = "postgres", Password = Pw,
    };

    public static DbConnection My() => new()
    {
        Engine = DbEngine.MySql, Host = "127.0.0.1", Port = 3306, Username = "root", Password = Pw,
    };

    /// <summary>A fresh folder under the system temp path.</summary>
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "pgbt_" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Run(string exe, string stdin, params string[] args) => RunWith(exe, stdin, null, args);

    public static string RunWith(string exe, string stdin, Dictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Both password variables are set for every child so that psql and mysql do not prompt.
        psi.Environment["PGPASSWORD"] = Pw;
        psi.Environment["MYSQL_PWD"] = Pw;
        // Extra entries are applied last and override the two password variables.
        foreach (var kv in env ?? new()) psi.Environment[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit throws with the command line and its stderr.
        if (p.ExitCode != 0) throw new Exception($"{exe} {string.Join(' ', args)}: {err.Result}");
        return output;
    }

    /// <summary>
    /// -tA prints bare unaligned rows, and ON_ERROR_STOP=1 makes psql exit non-zero on the first
    /// failing statement, so Run throws.
    /// </summary>
    public static string Psql(string db, string sql) =>
        Run("psql", sql, "-h", "127.0.0.1", "-U", "postgres", "-d", db, "-tA", "-v", "ON_ERROR_STOP=1");

    /// <summary>
    /// -N -B give tab-separated rows without column names.
    /// </summary>
    public static string Mysql(string sql, string db = "") =>
        Run("mysql", sql, "-h", "127.0.0.1", "-P", "3306", "-u", "root", "--protocol=TCP", "-N", "-B", db);

    /// <summary>A database holding table t with the given rows.</summary>
    public static void PgDb(string db, params string[] rows)
    {
        Psql("postgres", $"DROP DATABASE IF EXISTS {db};\nCREATE DATABASE {db};");
        Psql(db, "CREATE TABLE t(v text);\n" + string.Concat(rows.Select(r => $"INSERT INTO t VALUES ('{r}');\n")));
    }

    /// <summary>A database of about 5 MB of hex text, for split archives and upload sessions.</summary>
    public static void PgBigDb(string db)
    {
        PgDb(db, "big");
        // 150,000 md5 hex strings of 32 characters are 4.8 million characters, about 5 MB.
        Psql(db, "INSERT INTO t SELECT md5(g::text) FROM generate_series(1, 150000) g;");
    }

    public static void MyDb(string db, params string[] rows) =>
        Mysql($"DROP DATABASE IF EXISTS {db}; CREATE DATABASE {db}; USE {db}; CREATE TABLE t(v varchar(50));" +
              string.Concat(rows.Select(r => $"INSERT INTO t VALUES ('{r}');")));

    /// <summary>
    /// The job starts with one LocalFolder destination at index 0 with RetentionDays 0; tests
    /// append other destinations after it.
    /// </summary>
    public static Job PgJob(string folder, params string[] dbs) => new()
    {
        Name = "test",
        Connection = Pg(),
        Databases = dbs.ToList(),
        Destinations = { new Destination { Type = DestinationType.LocalFolder, LocalPath = folder, RetentionDays = 0 } },
    };

    /// <summary>Runs a job through BackupService inside the trial, collecting its log.</summary>
    public static (HistoryEntry h, List<string> log) RunJob(Job job, bool trial = true, AppState? state = null)
    {
        // trial: false passes a date 30 days back, which the license tests treat as past the
        // trial.
        License.Init("", trial ? DateTime.Today : DateTime.Today.AddDays(-30));
        Lang.Init("en");
        var log = new List<string>();
        // The log callback is log.Add, so every line the service logs is collected in order; the
        // run is awaited synchronously.
        var h = new BackupService(state ?? new AppState(), log.Add).RunJobAsync(job, CancellationToken.None).GetAwaiter().GetResult();
        return (h, log);
    }
}

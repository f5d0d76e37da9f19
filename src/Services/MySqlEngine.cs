using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PgBackup.Models;

namespace PgBackup.Services;

/// <summary>
/// MySQL/MariaDB engine. Like the PostgreSQL engines, everything is command-line driven
/// (mysql / mysqldump), so no database driver package is required. The password is passed via the
/// MYSQL_PWD environment variable and never appears on the command line.
/// </summary>
public static class MySqlEngine
{
    /// <summary>
    /// Compared against lowercased names when listing, so these entries must stay lowercase.
    /// </summary>
    private static readonly string[] SystemDbs = { "information_schema", "performance_schema", "mysql", "sys" };

    /// <summary>Builds start info carrying the connection flags.</summary>
    private static ProcessStartInfo Psi(string exe, DbConnection c, bool redirectStdin = false)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = redirectStdin,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Always force TCP: several mysql clients (e.g. MariaDB client) decide the connection
        // protocol by the host name — plain "localhost" means a local Unix socket — while
        // 127.0.0.1 / a LAN IP means TCP.
        foreach (var a in new[] { "-h", c.Host, "-P", c.Port.ToString(), "-u", c.Username, "--protocol=TCP" })
            psi.ArgumentList.Add(a);
        // Only a positive timeout is passed. Zero leaves the client's own default.
        if (c.ConnectTimeoutSec > 0) psi.ArgumentList.Add("--connect_timeout=" + c.ConnectTimeoutSec);
        // credentials travel in env var
        psi.EnvironmentVariables["MYSQL_PWD"] = c.Password ?? "";
        return psi;
    }

    /// <summary>
    /// Runs a tool and captures stdout + stderr. Optionally feeds an SQL file to stdin
    /// (used by mysql restore, where stdin is redirected from the file).
    /// </summary>
    internal static async Task<(int code, string stdout, string stderr)> RunAsync(
        ProcessStartInfo psi, CancellationToken ct, string? stdinFile = null, ProcessPriorityClass? priority = null)
    {
        using var p = new Process { StartInfo = psi };
        var so = new StringBuilder();
        var se = new StringBuilder();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) so.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) se.AppendLine(e.Data); };
        p.Start();
        // Priority can only be set after start. A failure here, such as missing rights, does not
        // stop the run.
        if (priority is { } pr) try { p.PriorityClass = pr; } catch { }
        // Both streams are drained asynchronously, so a full stderr pipe cannot stall the tool
        // while stdout is being read.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            // Closing stdin after the copy signals end of input. Without it, the tool would wait
            // forever and so would the exit wait.
            if (stdinFile != null)
            {
                await using var fs = File.OpenRead(stdinFile);
                // A tool that stops reading early (e.g. on an SQL error) breaks the pipe; its exit
                // code and stderr then tell why.
                try { await fs.CopyToAsync(p.StandardInput.BaseStream, ct); p.StandardInput.Close(); }
                catch (IOException) { }
            }
            // On cancellation, the whole process tree is killed before the exception propagates.
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            throw;
        }
        return (p.ExitCode, so.ToString(), se.ToString());
    }

    /// <summary>Tests the connection with a trivial SELECT.</summary>
    public static async Task<(bool ok, string message)> TestAsync(string mysqlExe, DbConnection c, CancellationToken ct = default)
    {
        try
        {
            var psi = Psi(mysqlExe, c);
            foreach (var a in new[] { "-N", "-B", "-e", "SELECT VERSION();" })
                psi.ArgumentList.Add(a);
            var r = await RunAsync(psi, ct);
            if (r.code != 0) return (false, ErrorText.Localize(CleanErr(r.stderr)));
            return (true, Lang.ConnOkMsg + (string.IsNullOrWhiteSpace(r.stdout) ? "" : "\nMySQL " + r.stdout.Trim()));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, ErrorText.Localize(ex.Message)); }
    }

    /// <summary>Lists user databases ("-N -B" gives names only, tab/newline separated).</summary>
    public static async Task<List<string>> ListDatabasesAsync(string mysqlExe, DbConnection c, bool includeSystem, CancellationToken ct = default)
    {
        var psi = Psi(mysqlExe, c);
        foreach (var a in new[] { "-N", "-B", "-e", "SHOW DATABASES;" })
            psi.ArgumentList.Add(a);
        var r = await RunAsync(psi, ct);
        if (r.code != 0) throw new Exception(CleanErr(r.stderr));
        // Trim also strips a trailing "\r". Empty lines are dropped, and system databases are
        // excluded case-insensitively unless includeSystem is set.
        return r.stdout.Split('\n').Select(l => l.Trim()).Where(n => n.Length > 0)
            .Where(n => includeSystem || !SystemDbs.Contains(n.ToLowerInvariant())).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Dumps a single database with mysqldump.</summary>
    public static async Task<(bool ok, string error)> DumpAsync(
        string mysqldumpExe, DbConnection c, string db, string outFile, CancellationToken ct = default)
    {
        // --result-file writes the dump straight to disk, so the full dump is never buffered in
        // the stdout StringBuilder. --single-transaction takes a consistent snapshot without
        // locking transactional tables.
        var psi = Psi(mysqldumpExe, c);
        foreach (var a in new[] { "--single-transaction", "--routines", "--triggers", "--events",
            "--default-character-set=utf8mb4", "--result-file=" + outFile })
            psi.ArgumentList.Add(a);
        // Extra arguments go before the database name so the name stays the last positional
        // argument.
        foreach (var a in BackupService.SplitArgs(c.ExtraDumpArgs)) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(db);
        var r = await RunAsync(psi, ct);
        return r.code == 0 ? (true, "") : (false, CleanErr(r.stderr));
    }

    /// <summary>Restores an SQL dump into a database, creating it when missing.</summary>
    public static async Task RestoreAsync(string mysqlExe, DbConnection c, string file, string target, CancellationToken ct = default)
    {
        // create the database first (the dump may have been taken with --no-create-db behaviour)
        var db = target.Replace("`", "``");
        // Backticks are doubled so the name stays one quoted identifier. For example, a`b becomes
        // `a``b`.
        var psi = Psi(mysqlExe, c);
        foreach (var a in new[] { "-e", $"CREATE DATABASE IF NOT EXISTS `{db}` CHARACTER SET utf8mb4;" })
            psi.ArgumentList.Add(a);
        var r = await RunAsync(psi, ct);
        if (r.code != 0) throw new Exception(CleanErr(r.stderr));

        // pipe the dump file into the mysql client's stdin
        var psi2 = Psi(mysqlExe, c, redirectStdin: true);
        // The unescaped target is fine here because ArgumentList passes it as one argument with no
        // shell parsing.
        foreach (var a in new[] { "--default-character-set=utf8mb4", target })
            psi2.ArgumentList.Add(a);
        var r2 = await RunAsync(psi2, ct, stdinFile: file);
        if (r2.code != 0) throw new Exception(CleanErr(r2.stderr));
    }

    /// <summary>Removes the noisy "password on the command line is insecure" warning from mysql output.</summary>
    private static string CleanErr(string err) =>
        string.Join('\n', (err ?? "").Split('\n').Where(l =>
            !l.Contains("[Warning]", StringComparison.OrdinalIgnoreCase) &&
            !l.Contains("insecure", StringComparison.OrdinalIgnoreCase))).Trim();
}

using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using PgBackup.Models;

namespace PgBackup.Services;

/// <summary>Email delivery for job results: either through the built-in mail
/// relay or through the user's own SMTP server.</summary>
public static class EmailService
{
    private const string RelayUrl = "https://api.solnelor.example/v1/send";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(35) };
    /// <summary>Subject line for a job result mail.</summary>
    public static string BuildSubject(Job job, HistoryEntry entry)
    {
        bool restore = job.Kind == JobKind.Restore;
        return entry.Success
            ? string.Format(restore ? Lang.MailSubjOkRestore : Lang.MailSubjOk, job.Name)
            : string.Format(restore ? Lang.MailSubjFailRestore : Lang.MailSubjFail, job.Name);
    }

    /// <summary>Plain-text body of a job result mail: heading, summary lines,
    /// one line per backed-up object, the next scheduled run and, when given,
    /// the detailed log.</summary>
    public static string BuildReportBody(Job job, HistoryEntry entry, IReadOnlyList<string>? logLines = null)
    {
        var body = new StringBuilder();
        bool restore = job.Kind == JobKind.Restore;
        string title = string.Format(
            entry.Success ? (restore ? Lang.MailHeadOkRestore : Lang.MailHeadOk)
                          : (restore ? Lang.MailHeadFailRestore : Lang.MailHeadFail), job.Name);
        body.AppendLine(title);
        body.AppendLine();
        body.AppendLine(string.Format(Lang.MailSummary, entry.Success ? Lang.StateSuccess : Lang.StateFailed));
        body.AppendLine($"{Lang.MailJob}\t{job.Name}");
        body.AppendLine($"{Lang.MailServer}\t{job.Connection.Host}");
        body.AppendLine($"{Lang.MailDate}\t{entry.Time:yyyy-MM-dd HH:mm:ss}");
        body.AppendLine($"{Lang.MailBackupType}\tFull");
        body.AppendLine($"{Lang.MailArchiveSize}\t{entry.SizeText}");
        body.AppendLine($"{Lang.MailDbCount}\t{entry.DatabaseCount}");
        body.AppendLine();

        // Only enabled destinations are listed; other types fall back to their protocol name.
        var dests = string.Join(", ", job.Destinations.Where(d => d.Enabled).Select(d => d.Type switch
        {
            DestinationType.LocalFolder => "Folder",
            DestinationType.S3 => "S3",
            DestinationType.Dropbox => "Dropbox",
            DestinationType.GoogleDrive => "Google Drive",
            DestinationType.OneDrive => d.OneDriveBusiness ? "OneDrive (Business)" : "OneDrive",
            _ => d.ProtocolName,
        }));

        // One line per backed-up object; a leading ✕ marks a failure.
        foreach (var o in entry.Objects)
        {
            var s = (o ?? "").Trim();
            // The mark is read before trimming it away; an entry with no mark counts as a success.
            bool ok = !s.StartsWith("✕");
            var obj = s.TrimStart('✓', '✕').Trim();
            string name = obj, size = "";
            int p = obj.LastIndexOf('(');
            // Only a trailing "(...)" after some title text is split off as the size, e.g. "sales
            // (12 MB)" gives title "sales" and size "12 MB". A parenthesis at index 0 stays part
            // of the title.
            if (p > 0 && obj.EndsWith(")"))
            {
                name = obj[..p].Trim();
                size = obj[(p + 1)..^1];
            }
            body.AppendLine(ok
                ? string.Format(Lang.MailDbLineOk, name, size, dests)
                : string.Format(Lang.MailDbLineFail, name));
        }

        // The next run is computed from the moment the mail is built, not from the entry time.
        var next = ScheduleCalc.ComputeNextRun(job, DateTime.Now);
        if (job.ScheduleEnabled && next.HasValue)
        {
            body.AppendLine();
            body.AppendLine(string.Format(Lang.MailNext, next.Value.ToString("yyyy-MM-dd HH:mm")));
        }

        if (logLines is { Count: > 0 })
        {
            body.AppendLine();
            body.AppendLine(Lang.MailDetailedLog);
            foreach (var line in logLines)
                body.AppendLine(Regex.Replace(line, @"^(\[\d{2}:\d{2}:\d{2}\])\s+", "$1 "));
        }
        return body.ToString();
    }

    /// <summary>Async POST to the mail relay. The attachment rides base64 in
    /// the JSON body; only its last 1 MB is sent.</summary>
    private static async Task SendViaRelayAsync(string to, string subject, string body,
        CancellationToken ct, string? attachmentPath)
    {
        string? attachName = null, attachB64 = null;
        if (!string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath))
        {
            var raw = await File.ReadAllBytesAsync(attachmentPath, ct);
            // Keeps the last 1,000,000 bytes, i.e. the tail of the log, so the base64 body stays
            // around 1.33 MB at most.
            if (raw.Length > 1_000_000) raw = raw[^1_000_000..];
            attachName = Path.GetFileName(attachmentPath);
            attachB64 = Convert.ToBase64String(raw);
        }
        var json = JsonSerializer.Serialize(new
        {
            key = License.RawKey,
            to = to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            subject,
            body,
            attach_name = attachName,
            attach_b64 = attachB64,
        });
        using var resp = await Http.PostAsync(RelayUrl,
            new StringContent(json, Encoding.UTF8, "application/json"), ct);
        // 429 is reported as a quota message; every other non-success status raises a generic
        // error carrying the numeric code.
        if (!resp.IsSuccessStatusCode)
            throw new Exception(resp.StatusCode == HttpStatusCode.TooManyRequests
                ? "Daily email quota reached (JT DBVault mail servers)"
                : $"JT DBVault mail servers: HTTP {(int)resp.StatusCode}");
    }

    /// <summary>Sends a mail. When <see cref="SmtpSettings.UseBuiltin"/> is on,
    /// the transport is the built-in mail relay; otherwise the configured SMTP
    /// server is used.</summary>
    public static async Task SendAsync(SmtpSettings smtp, string to, string subject, string body,
        CancellationToken ct = default, string? attachmentPath = null)
    {
        // An empty recipient list sends nothing and raises no error, for either transport.
        if (string.IsNullOrWhiteSpace(to)) return;
        if (smtp.UseBuiltin)
        {
            await SendViaRelayAsync(to, subject, body, ct, attachmentPath);
            return;
        }
        // Without a configured host the mail is dropped silently.
        if (string.IsNullOrWhiteSpace(smtp.Host)) return;
        using var msg = new MailMessage
        {
            From = new MailAddress(string.IsNullOrWhiteSpace(smtp.From) ? smtp.Username : smtp.From),
            Subject = subject,
            Body = body,
        };
        foreach (var addr in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            msg.To.Add(addr);
        if (!string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath))
            msg.Attachments.Add(new Attachment(attachmentPath));

        using var client = new SmtpClient(smtp.Host, smtp.Port)
        {
            EnableSsl = smtp.UseSsl,
            Credentials = string.IsNullOrWhiteSpace(smtp.Username)
                ? CredentialCache.DefaultNetworkCredentials
                : new NetworkCredential(smtp.Username, smtp.Password),
        };
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Caps the SMTP send at 30 seconds while still honouring the caller's token.
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        await client.SendMailAsync(msg, linked.Token);
    }
}

/// <summary>Computes the next scheduled run time.</summary>
public static class ScheduleCalc
{
    public const int LastDayOfMonth = 32;

    public static DateTime? ComputeNextRun(Job j, DateTime from)
    {
        if (!j.ScheduleEnabled) return null;
        return ComputeNextRunIgnoreEnabled(j, from);
    }

    /// <summary>Used by the scheduler and the "Estimated next run" preview:
    /// even when disabled, previewing the next occurrence must work.</summary>
    public static DateTime? ComputeNextRunIgnoreEnabled(Job j, DateTime from)
    {
        // The interval is never below 5 minutes, so a job with 0h 0min still advances and the loop
        // below cannot stall on one instant.
        int step = Math.Max(5, j.IntervalHours * 60 + j.IntervalMinutes);
        var t = j.FirstRun ?? DateTime.Today.AddHours(3);
        if (t <= from)
        {
            // Jumps straight to the first slot after from instead of stepping one interval at a
            // time; e.g. FirstRun 03:00, from 10:10, step 60 gives k = 8 and t = 11:00. A slot
            // exactly equal to from is skipped, so the result is always later than from.
            long k = (long)Math.Floor((from - t).TotalMinutes / step) + 1;
            t = t.AddMinutes(k * step);
        }
        // At most 20000 candidate slots are tested; a filter set that no slot satisfies (e.g.
        // month day 31 plus a weekday never falling on it) yields null instead of looping forever.
        for (int guard = 0; guard < 20000; guard++)
        {
            if (Allowed(j, t)) return t;
            t = t.AddMinutes(step);
        }
        return null;
    }

    /// <summary>Shared logic with the UI's "estimated next run" preview:
    /// starting from `from`, the first `count` dates the schedule would
    /// actually fire at (disabled jobs included).</summary>
    public static List<DateTime> Preview(Job j, DateTime from, int count)
    {
        var list = new List<DateTime>();
        var t = from;
        for (int i = 0; i < count; i++)
        {
            var next = ComputeNextRunIgnoreEnabled(j, t);
            if (next is null) break;
            list.Add(next.Value);
            // Feeding the last result back as from works because ComputeNextRunIgnoreEnabled only
            // returns times strictly after from, so each entry is later than the one before.
            t = next.Value;
        }
        return list;
    }

    /// <summary>E.g. 7h / 1h 30min, shared between the list and the preview.</summary>
    public static string IntervalText(int hours, int minutes)
        => minutes <= 0 ? $"{hours}h" : $"{hours}h {minutes}min";

    private static bool Allowed(Job j, DateTime t)
    {
        // An empty or null RunDays list means every weekday is allowed.
        if (j.RunDays is { Count: > 0 } && !j.RunDays.Contains(t.DayOfWeek)) return false;
        if (j.MonthDaysOnly)
        {
            var days = j.MonthDays ?? new List<int>();
            bool isLastDay = t.Day == DateTime.DaysInMonth(t.Year, t.Month);
            // LastDayOfMonth (32) can never equal a real day, so it only matches through
            // isLastDay; in a 30-day month day 30 passes either when 30 or 32 is listed. With an
            // empty list every day is rejected.
            if (!days.Contains(t.Day) && !(isLastDay && days.Contains(LastDayOfMonth))) return false;
        }
        if (j.WindowEnabled
            && TimeSpan.TryParse(j.WindowStart, out var a)
            && TimeSpan.TryParse(j.WindowEnd, out var b))
        {
            var o = t.TimeOfDay;
            // When start is later than end the window wraps midnight, e.g. 22:00–02:00 accepts
            // 23:30 and 01:00. Both ends are inclusive. An unparsable start or end switches the
            // window check off.
            bool inWindow = a <= b ? (o >= a && o <= b) : (o >= a || o <= b);
            if (!inWindow) return false;
        }
        return true;
    }
}

/// <summary>Turns opaque raw exceptions into messages the user can act on.</summary>
public static class ErrorText
{
    private static readonly (string Match, string Zh)[] Map =
    {
        // SSH.NET
        ("No suitable authentication method", "服务器拒绝了密码认证：请检查用户名/密码；若是 Hetzner Storage Box，请在 Robot 面板开启 SSH 服务，或将端口改为 22 再试"),
        ("Permission denied", "认证失败：用户名或密码错误"),
        ("User authentication failed", "认证失败：用户名或密码错误"),
        ("Key exchange negotiation failed", "SSH 握手失败：端口可能不是 SFTP 服务（确认 22/23 端口）"),
        ("Server response does not contain SSH protocol identification", "目标端口不是 SSH/SFTP 服务：请确认主机和端口"),
        // SQL Server
        ("cannot be opened because it is offline", "数据库处于脱机（OFFLINE）状态，无法备份：请先在 SQL Server 中将其联机"),
        ("Cannot open database", "无法打开数据库：该库可能处于脱机/恢复中状态，或当前登录无权访问"),
        ("Login failed for user", "SQL Server 登录失败：请检查用户名/密码或 Windows 身份验证设置"),
        // SSH.NET private key
        ("Invalid private key file", "私钥文件格式无效：请选择 OpenSSH/PEM 格式的私钥（不是 .pub 公钥，也不是 PuTTY 的 .ppk）"),
        ("cannot be opened", "无法打开私钥文件：请检查路径与权限"),
        ("decrypt", "私钥口令错误或私钥已加密：请填写正确的私钥口令"),
        // Network
        ("Connection refused (0x0000274D", "无法连接数据库：请检查主机、端口及 PostgreSQL 是否运行"),
        ("Connection refused", "连接被拒绝：请检查主机地址和端口是否正确、服务是否开启"),
        ("actively refused", "连接被拒绝：请检查主机地址和端口是否正确、服务是否开启"),
        ("timed out", "连接超时：请检查网络、防火墙和主机地址"),
        ("A connection attempt failed", "连接失败：请检查网络、防火墙和主机地址"),
        ("No such host is known", "找不到主机：请检查主机地址拼写"),
        ("Name or service not known", "找不到主机：请检查主机地址拼写"),
        ("Connection reset", "连接被远端重置：请稍后重试或检查服务器状态"),
        ("Network is unreachable", "网络不可达：请检查本机网络连接"),
        // PostgreSQL
        ("password authentication failed", "数据库密码认证失败：请检查用户名和密码"),
        ("no pg_hba.conf entry", "服务器 pg_hba.conf 未允许此来源连接：需在数据库服务器上放行本机 IP"),
        ("database \"postgres\" does not exist", "默认库 postgres 不存在：请在连接配置中确认实例信息"),
        ("server version mismatch", "pg_dump 版本低于服务器版本：请更换更新版本的客户端工具"),
        // Generic filesystem errors
        ("Access to the path", "文件访问被拒绝：请检查目录权限"),
        ("There is not enough space", "磁盘空间不足"),
    };

    public static string Localize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Lang.IsZh ? "未知错误" : "Unknown error";
        // Non-Chinese UI shows the raw text untouched apart from trimming.
        if (!Lang.IsZh) return raw.Trim();
        var s = raw.Trim();
        // A bare "Failure" text gets its own message because its substring would not be caught
        // reliably by the map.
        if (s == "Failure" || s == "Failure.")
            return "认证被服务器拒绝：请将端口改为 22 重试（Hetzner 23 端口与部分客户端不兼容），并确认用户名/密码";
        // Map order matters: the first substring found wins, so specific entries must stay above
        // general ones such as "cannot be opened" and "Connection refused".
        foreach (var (match, zh) in Map)
            if (raw.Contains(match, StringComparison.OrdinalIgnoreCase))
                return zh;
        return raw.Trim();
    }
}

/// <summary>Protects stored passwords at rest. Passwords are encrypted with the
/// Windows machine-scope DPAPI key. Values carry an "enc:v1:" prefix so they can
/// be recognised; unprefixed values are treated as plain text.</summary>
public static class Crypto
{
    private const string Prefix = "enc:v1:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

    /// <summary>Encrypts a plain value for storage. Empty and already-protected
    /// values pass through unchanged.</summary>
    public static string Protect(string plain)
    {
        // The prefix check makes Protect idempotent, so saving an already protected value does not
        // encrypt it twice.
        if (string.IsNullOrEmpty(plain) || plain.StartsWith(Prefix, StringComparison.Ordinal)) return plain;
        try
        {
            // LocalMachine scope means any account on this machine can decrypt, while the value
            // cannot be decrypted on another machine.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine);
            return Prefix + Convert.ToBase64String(bytes);
        }
        catch { return plain; }       // last resort: store as-is
    }

    /// <summary>Recovers the plain password from a stored value. Protected
    /// values are decrypted; unprefixed values pass through unchanged.</summary>
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value[Prefix.Length..]), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}

/// <summary>JSON converter that encrypts passwords on write and decrypts them
/// on read, so plain text never ends up in the config file.</summary>
public sealed class ProtectedStringConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Crypto.Unprotect(reader.GetString() ?? "");

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(Crypto.Protect(value ?? ""));
}

/// <summary>Microsoft SQL Server helper (Microsoft.Data.SqlClient, pure managed).
/// Backup/restore are pure T-SQL executed server-side, so the .bak file must live
/// on the machine where SQL Server runs (local or UNC path the server service can
/// access).</summary>
public static class SqlServerEngine
{
    /// <summary>Builds a connection string. Database selects the initial catalog
    /// ("master" for server-level queries).</summary>
    public static string BuildConnectionString(DbConnection c, string database = "master")
    {
        var ds = c.Host;
        // A named instance (host\instance) is resolved by instance name, so the port is only
        // appended for default instances on a non-standard port, e.g. "db01,14330".
        if (!ds.Contains('\\') && c.Port > 0 && c.Port != 1433)
            ds = $"{c.Host},{c.Port}";
        var b = new SqlConnectionStringBuilder
        {
            DataSource = ds,
            InitialCatalog = database,
            Encrypt = c.MssqlEncrypt,
            TrustServerCertificate = c.MssqlTrustCert,
            ConnectTimeout = c.ConnectTimeoutSec > 0 ? c.ConnectTimeoutSec : 15,
            Pooling = false,
        };
        if (c.IntegratedSecurity)
            b.IntegratedSecurity = true;
        else
        {
            b.UserID = c.Username;
            b.Password = c.Password ?? "";
        }
        return b.ConnectionString;
    }

    /// <summary>SELECT @@VERSION: connects, checks credentials, returns version.</summary>
    public static async Task<(bool Ok, string Message)> TestAsync(DbConnection c, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqlConnection(BuildConnectionString(c, "master"));
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand("SELECT @@VERSION", conn);
            var ver = (string?)await cmd.ExecuteScalarAsync(ct) ?? "";
            // @@VERSION spans several lines; only the first, which holds the product and version,
            // is shown.
            return (true, Lang.ConnOkMsg + "\n" + ver.Split('\n')[0].Trim());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return (false, ErrorText.Localize(ex.Message));
        }
    }

    /// <summary>Database names on the instance (sys.databases).</summary>
    public static async Task<List<string>> ListDatabasesAsync(DbConnection c, bool includeSystem, CancellationToken ct = default)
    {
        var list = new List<string>();
        await using var conn = new SqlConnection(BuildConnectionString(c, "master"));
        await conn.OpenAsync(ct);
        var sql = includeSystem
            ? "SELECT name FROM sys.databases ORDER BY name"
            : "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name";
        await using var cmd = new SqlCommand(sql, conn);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) list.Add(rd.GetString(0));
        return list;
    }

    /// <summary>Full backup of one database to a .bak file. The path is an
    /// absolute Windows path as SEEN BY THE SERVER.</summary>
    public static async Task BackupAsync(DbConnection c, string database, string outFile, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(BuildConnectionString(c, "master"));
        await conn.OpenAsync(ct);
        // BACKUP DATABASE fails on an OFFLINE database; catch this up front.
        await using (var chk = new SqlCommand("SELECT state_desc FROM sys.databases WHERE name = @n", conn))
        {
            chk.Parameters.AddWithValue("@n", database);
            var stateObj = await chk.ExecuteScalarAsync(ct);
            // A null scalar means no database has that name.
            if (stateObj is not string state) throw new Exception(string.Format(Lang.DbNotFound, database));
            if (!string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
                throw new Exception(string.Format(Lang.DbNotOnline, database, state));
        }
        // COPY_ONLY leaves the server's own backup chain untouched; INIT overwrites any backup
        // sets already in the file. The path is a parameter, but the database name can only be
        // bracket-quoted.
        var sql = $"BACKUP DATABASE {Bracket(database)} TO DISK = @path WITH COPY_ONLY, INIT";
        // A timeout of 0 means no command timeout, since large backups can run for hours;
        // cancellation still comes from ct.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
        cmd.Parameters.AddWithValue("@path", outFile);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>RESTORE DATABASE from a .bak file into targetDb. The .bak must be
    /// reachable by the SQL Server service. MOVE names are taken from FILELISTONLY
    /// so arbitrary source DBs restore cleanly. Exclusively recovered into targetDb
    /// (kicks other connections), data dir = the instance's default data/log paths.</summary>
    public static async Task RestoreAsync(DbConnection c, string bakFile, string targetDb,
                                          CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(BuildConnectionString(c, "master"));
        await conn.OpenAsync(ct);

        // 1. logical file names + types, 2. instance default paths, 3. target
        // data dir (master_files fallback) — all collected before any DDL.
        var files = new List<(string Name, string Type)>();
        await using (var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @p", conn) { CommandTimeout = 0 })
        {
            cmd.Parameters.AddWithValue("@p", bakFile);
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            int iName = -1; int iType = -1;
            while (await rd.ReadAsync(ct))
            {
                // Columns are looked up by name once, on the first row, because the FILELISTONLY
                // column set differs between server versions.
                if (iName < 0) { iName = rd.GetOrdinal("LogicalName"); iType = rd.GetOrdinal("Type"); }
                files.Add((rd.GetString(iName), rd.GetString(iType)));
            }
        }
        if (files.Count == 0) throw new Exception("RESTORE FILELISTONLY returned no files.");

        string? dataDir = null, logDir = null;
        await using (var cmd = new SqlCommand(
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(400)), " +
            "       CAST(SERVERPROPERTY('InstanceDefaultLogPath')  AS nvarchar(400))", conn))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            await rd.ReadAsync(ct);
            if (!rd.IsDBNull(0)) dataDir = rd.GetString(0);
            if (!rd.IsDBNull(1)) logDir = rd.GetString(1);
        }
        if (string.IsNullOrEmpty(dataDir) || string.IsNullOrEmpty(logDir))
        {
            // Fall back to the master DB file paths where defaults are unset.
            string? masterData = null, masterLog = null;
            await using (var cmd = new SqlCommand("SELECT type, physical_name FROM sys.master_files WHERE database_id = 1", conn))
            await using (var rd = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rd.ReadAsync(ct))
                {
                    var dir = Path.GetDirectoryName(rd.GetString(1));
                    // In sys.master_files type 1 is the log file; the first directory of each kind
                    // wins.
                    if (rd.GetByte(0) == 1) masterLog ??= dir; else masterData ??= dir;
                }
                dataDir = string.IsNullOrEmpty(dataDir) ? masterData ?? masterLog : dataDir;
                logDir = string.IsNullOrEmpty(logDir) ? masterLog ?? masterData : logDir;
            }
        }
        if (string.IsNullOrEmpty(dataDir)) throw new Exception("Could not determine SQL Server default data directory.");
        // A null log directory falls back to the data directory.
        if (logDir == null) logDir = dataDir;

        var move = new StringBuilder();
        int mdfCount = 0;
        foreach (var (name, type) in files)
        {
            string ext; string dir;
            if (type == "L") { ext = "ldf"; dir = logDir!; }
            else { ext = mdfCount == 0 ? "mdf" : "ndf"; dir = dataDir; mdfCount++; }
            var target = Path.Combine(dir, $"{SafeFile(targetDb)}_{SafeFile(name)}.{ext}");
            // Names and paths are spliced into the statement as N'...' literals with quotes
            // doubled, because MOVE targets are built per file.
            move.Append($", MOVE N'{Quote(name)}' TO N'{Quote(target)}'");
        }

        // Exclusive restore: drop other sessions first (only if the DB exists).
        await using (var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @n", conn))
        {
            cmd.Parameters.AddWithValue("@n", targetDb);
            // The DB must exist before it can be switched to single user; ROLLBACK IMMEDIATE
            // aborts other sessions' open transactions. This connection then holds the only
            // session.
            var exists = (int)(await cmd.ExecuteScalarAsync(ct) ?? 0) > 0;
            if (exists)
            {
                await using var kick = new SqlCommand(
                    "ALTER DATABASE " + Bracket(targetDb) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn)
                { CommandTimeout = 0 };
                await kick.ExecuteNonQueryAsync(ct);
            }
        }
        try
        {
            // REPLACE overwrites an existing database even when the backup came from a different
            // one; RECOVERY brings it online right away.
            var sql = $"RESTORE DATABASE {Bracket(targetDb)} FROM DISK = @p WITH REPLACE, RECOVERY{move}";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
            cmd.Parameters.AddWithValue("@p", bakFile);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            // Leave the target usable afterwards even on failure.
            try
            {
                await using var reset = new SqlCommand(
                    $"IF DB_ID(N'{Quote(targetDb)}') IS NOT NULL " +
                    $"ALTER DATABASE {Bracket(targetDb)} SET MULTI_USER", conn);
                // Runs with CancellationToken.None so a cancelled restore still tries to lift
                // single-user mode; the DB_ID check skips it when the database does not exist.
                await reset.ExecuteNonQueryAsync(CancellationToken.None);
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Doubling ] keeps a name inside one bracketed identifier.
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";
    private static string Quote(string s) => s.Replace("'", "''");
    private static string SafeFile(string n)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch, '_');
        return n;
    }
}

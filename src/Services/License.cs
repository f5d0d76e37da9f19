/*
 * Decides the running edition from a signed offline key and a signed per-device ticket, with a
 * trial as fallback. Init records the trial start, then TryActivate verifies the key's ECDSA
 * signature and loads its claims into shared static state. Init keeps the licence only if
 * VerifyTicket accepts a ticket bound to the key's id and this machine's fingerprint.
 * ActivateOnlineAsync and RefreshEntitlementAsync fetch tickets from the server;
 * RefreshEntitlementAsync also checks them locally. The feature flags at the end all derive from
 * Current.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PgBackup.Services;

/// <summary>
/// Signed offline licence. Key format: JTDB1-&lt;payloadB64url&gt;.&lt;signatureB64url&gt;
/// Payload JSON: e (lite|std|pro|life), n (name), m (machines), i (id), u (updates-until).
/// Fingerprint source: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.
/// </summary>
public static class License
{
    private const string Prefix = "JTDB1-";
    private const string PublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYtMfDP+fr+14BCRRtV3yg1dVgK05qXvY0jXyI4t3zqmAOA8wjtAoxupXQFQEsWKjvI/HdKDqW2qVRdzjUtxhWg==";

    /// <summary>
    /// One client is shared by every request. A request running past 15 seconds throws, and the
    /// callers' catch blocks turn that into their offline results.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(15) };
    private const string ActPublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP+DlhS2KhEZXakuKjat+gfhhU7pDh+Ts6MOG4aPwkkEsfMvEZ5bAeHMxb9jcEI4eyUuMC/Umva1Xb8BYEyHIjQ==";
    private const string ActivateUrl = "https://api.license-server.example/v1/activate";
    private const string EntitlementUrl = "https://api.license-server.example/v1/entitlement";

    public static bool Licensed { get; private set; }
    public const int TrialDays = 14;
    private static System.DateTime? _trialStart;
    /// <summary>
    /// Counts whole calendar days since the trial start, clamped at 0. A start three days ago gives
    /// 14 - 3 = 11. With no start recorded the result is 0.
    /// </summary>
    public static int TrialDaysLeft => _trialStart is { } ts
        ? System.Math.Max(0, TrialDays - (System.DateTime.Today - ts.Date).Days) : 0;
    public static bool IsTrial => !Licensed && TrialDaysLeft > 0;
    /// <summary>
    /// A valid licence wins. Otherwise an active trial unlocks ProfessionalLifetime, and an expired
    /// trial gives Free.
    /// </summary>
    public static Edition Current => Licensed ? _licensed
        : (IsTrial ? Edition.ProfessionalLifetime : Edition.Free);
    public static int Machines { get; private set; }
    public static System.DateTime? UpdatesUntil { get; private set; }

    public static void Init(string key, System.DateTime? trialStart = null, string? ticket = null)
    {
        // An explicit trialStart wins, then a value kept from an earlier Init, then today. A first
        // call with no stored start therefore begins the trial now.
        _trialStart = trialStart ?? _trialStart ?? System.DateTime.Today;
        TryActivate(key, out _);
        // When the ticket is rejected, RawKey is also cleared, so RefreshEntitlementAsync does
        // nothing afterwards. When the ticket is accepted, its mu claim may replace the
        // UpdatesUntil read from the key.
        if (Licensed)
        {
            // offline device binding: no valid signed ticket = run as Free
            if (!VerifyTicket(ticket, Id)) { Licensed = false; _licensed = Edition.Free; RawKey = ""; }
            else ApplyTicketMaintenance(ticket);
        }
    }

    private static string? _fp;
    /// <summary>
    /// Computed once and cached. It hashes with SHA-256 a fixed prefix joined to the registry
    /// MachineGuid, using the machine name if the value is missing or the read throws. The hex
    /// string is cut to its first 16 characters (64 bits) and lowercased.
    /// </summary>
    public static string Fingerprint
    {
        get
        {
            if (_fp != null) return _fp;
            string guid;
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch { guid = Environment.MachineName; }
            return _fp = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("JTDBV|" + guid)))[..16].ToLowerInvariant();
        }
    }

    /// <summary>
    /// Requires "JTACT1-" followed by base64url payload "." base64url signature, with the signature
    /// verified over the payload with SHA-256 against the activation public key. The payload's i
    /// claim must equal licId, and its f claim must equal Fingerprint, ignoring case. A missing
    /// claim, bad base64 or bad JSON throws into the catch and gives false.
    /// </summary>
    public static bool VerifyTicket(string? ticket, string licId)
    {
        ticket = (ticket ?? "").Trim();
        if (!ticket.StartsWith("JTACT1-", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // [7..] skips the seven-character prefix; any split that does not give exactly two
            // parts is rejected.
            var raw = ticket[7..].Split('.');
            if (raw.Length != 2) return false;
            var payload = FromB64Url(raw[0]);
            var sig = FromB64Url(raw[1]);
            using var ek = ECDsa.Create();
            ek.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(ActPublicKeyB64), out _);
            if (!ek.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return false;
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            var root = doc.RootElement;
            return root.GetProperty("i").GetString() == licId
                && string.Equals(root.GetProperty("f").GetString(), Fingerprint,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Apply the "mu" (maintained until) claim to a given ticket.</summary>
    private static void ApplyTicketMaintenance(string? ticket)
    {
        // Callers apply this only to tickets that already passed VerifyTicket. "lifetime" sets
        // UpdatesUntil to null and a parsable date replaces it. Any other value, a missing claim
        // or an exception leaves it unchanged.
        try
        {
            var raw = (ticket ?? "").Trim()[7..].Split('.');
            var payload = FromB64Url(raw[0]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            if (doc.RootElement.TryGetProperty("mu", out var muEl) && muEl.ValueKind == JsonValueKind.String)
            {
                var mu = muEl.GetString();
                if (mu == "lifetime") UpdatesUntil = null;
                else if (System.DateTime.TryParse(mu, out var d)) UpdatesUntil = d;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns (null, true) only when the server answers revoked: true. A failed status, network
    /// error, missing ticket or a ticket failing VerifyTicket all give (null, false), so revocation
    /// can be told apart from being offline. An accepted ticket has already updated UpdatesUntil,
    /// but this method does not store it.
    /// </summary>
    public static async Task<(string? Ticket, bool Revoked)> RefreshEntitlementAsync()
    {
        // Skipped unless a key verified and was kept. This excludes the case where Init dropped
        // the licence for a bad ticket, since that clears RawKey.
        if (!Licensed || RawKey.Length == 0) return (null, false);
        try
        {
            var body = JsonSerializer.Serialize(new { key = RawKey, fingerprint = Fingerprint });
            using var resp = await Http.PostAsync(EntitlementUrl,
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (null, false);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            if (root.TryGetProperty("revoked", out var rv) && rv.ValueKind == JsonValueKind.True)
                return (null, true);
            var t = root.TryGetProperty("ticket", out var tk) ? tk.GetString() : null;
            if (string.IsNullOrEmpty(t) || !VerifyTicket(t, Id)) return (null, false);
            ApplyTicketMaintenance(t);
            return (t, false);
        }
        catch { return (null, false); }
    }

    /// <summary>Validates the key and obtains a signed device ticket from the server.</summary>
    public static async Task<(string? Ticket, string? Error)> ActivateOnlineAsync(string key)
    {
        // An invalid key returns TryActivate's own error message without contacting the server.
        if (!TryActivate(key, out var err)) return (null, err);  // offline signature check first
        try
        {
            var body = JsonSerializer.Serialize(new
                { key, fingerprint = Fingerprint, machine = Environment.MachineName });
            using var resp = await Http.PostAsync(ActivateUrl,
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // On success the ticket is returned exactly as the server sent it, and an empty error
            // string marks success.
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(json);
                return (doc.RootElement.GetProperty("ticket").GetString(), "");
            }
            // A 403 reports the device limit, filled with the server's used and max counts. If the
            // body cannot be read, the key's Machines claim is used for both counts.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    return (null, string.Format(Lang.MsgActLimit,
                        doc.RootElement.GetProperty("used").GetInt32(),
                        doc.RootElement.GetProperty("max").GetInt32()));
                }
                catch { return (null, string.Format(Lang.MsgActLimit, Machines, Machines)); }
            }
            // Any other status gives the server error message. Every exception, including timeouts
            // and an unreadable success body, is reported as no network.
            return (null, Lang.MsgActServer);
        }
        catch { return (null, Lang.MsgActNoNet); }
    }

    public static string Holder { get; private set; } = "";
    public static string Id { get; private set; } = "";
    public static string RawKey { get; private set; } = ""; // for re-validate / entitlement refresh
    private static Edition _licensed = Edition.Free;

    /// <summary>
    /// Resets all licence state first, so a failed attempt never leaves an earlier key active. The
    /// key is "JTDB1-" followed by base64url payload "." base64url signature, verified with SHA-256
    /// against the key-signing public key. An unknown e value maps to Free and returns false.
    /// Missing n, m and i claims give "", 1 and "".
    /// </summary>
    public static bool TryActivate(string key, out string error)
    {
        error = ""; Licensed = false; _licensed = Edition.Free;
        Holder = ""; Machines = 1; UpdatesUntil = null; Id = ""; RawKey = "";
        key = (key ?? "").Trim();
        if (key.Length == 0) return false;
        try
        {
            if (!key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                { error = Lang.MsgLicenseInvalid; return false; }
            var raw = key[Prefix.Length..].Split('.');
            if (raw.Length != 2) { error = Lang.MsgLicenseInvalid; return false; }
            var payload = FromB64Url(raw[0]);
            var sig = FromB64Url(raw[1]);
            using var ek = ECDsa.Create();
            ek.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
            if (!ek.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                { error = Lang.MsgLicenseInvalid; return false; }
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            var root = doc.RootElement;
            // A missing e claim makes GetProperty throw, and the catch reports an invalid key.
            string ed = root.GetProperty("e").GetString();
            _licensed = ed switch { "lite" => Edition.Lite, "std" => Edition.Standard,
                "pro" => Edition.Professional, "life" => Edition.ProfessionalLifetime,
                _ => Edition.Free };
            Holder = root.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "";
            Machines = root.TryGetProperty("m", out var m) ? m.GetInt32() : 1;
            Id = root.TryGetProperty("i", out var i) ? i.GetString() ?? "" : "";
            if (root.TryGetProperty("u", out var u) && DateTime.TryParse(u.GetString(), out var d)) UpdatesUntil = d;
            Licensed = _licensed != Edition.Free;
            // RawKey is kept only for a licensed result; RefreshEntitlementAsync needs it.
            if (Licensed) RawKey = key;
            return Licensed;
        }
        catch { Licensed = false; _licensed = Edition.Free; error = Lang.MsgLicenseInvalid; return false; }
    }

    /// <summary>
    /// Turns base64url into standard base64 and restores the padding. Length 22 gets (4 - 22 % 4) %
    /// 4 = 2 '=' characters, and a length already divisible by 4 gets none.
    /// </summary>
    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Free allows 2 databases and Lite 5; every other edition, including the trial's, is
    /// unlimited.
    /// </summary>
    public static int MaxDatabases => Current switch { Edition.Free => 2, Edition.Lite => 5, _ => int.MaxValue };
    /// <summary>
    /// These comparisons depend on the numeric order of the Edition values, so reordering that enum
    /// changes which tiers get each feature.
    /// </summary>
    public static bool AllowFtpsSftp => Current >= Edition.Lite;
    public static bool AllowRestore => Current >= Edition.Lite;  // every licensed tier can restore
    public static bool AllowS3 => Current >= Edition.Standard;
    public static bool AllowSshTunnel => Current >= Edition.Standard;

    public static string TitleSuffix => IsTrial
        ? " " + string.Format(Lang.TrialTitleFmt, TrialDaysLeft)
        : " " + EditionName;
    /// <summary>
    /// A running trial shows "Trial" before any edition mapping; unmatched editions fall back to
    /// "Free".
    /// </summary>
    public static string EditionName => IsTrial ? "Trial" : Current switch
    {
        Edition.Lite => "Lite", Edition.Standard => "Standard",
        Edition.Professional => "Professional", Edition.ProfessionalLifetime => "Professional Lifetime",
        _ => "Free",
    };
}

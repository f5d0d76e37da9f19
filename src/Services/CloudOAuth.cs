/*
 * Returns an access token for a Dropbox, Google Drive or OneDrive destination. It reuses the token
 * stored on the Destination while more than a minute of it is left; otherwise it posts the refresh
 * token to the provider's token endpoint. The new access token, its expiry and any refresh token
 * the provider hands back are written back onto the same Destination object, so later calls reuse
 * them.
 */
using System.Text.Json;
using PgBackup.Models;

namespace PgBackup.Services;

/// <summary>Access tokens for the cloud destinations: the stored token while it is valid, else
/// one traded for the refresh token at the provider's token endpoint.</summary>
public static class CloudOAuth
{
    // The app registrations' client ids are set at release time.
    private const string DropboxClientId = "DROPBOX_CLIENT_ID_PLACEHOLDER";
    private const string GoogleClientId = "GOOGLE_CLIENT_ID_PLACEHOLDER";
    private const string MicrosoftClientId = "MICROSOFT_CLIENT_ID_PLACEHOLDER";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<string> GetAccessTokenAsync(Destination d, CancellationToken ct)
    {
        // A Local-kind expiry is converted to UTC first; Utc and Unspecified values are compared
        // as they stand.
        var expiry = d.CloudTokenExpiry.Kind == DateTimeKind.Local ? d.CloudTokenExpiry.ToUniversalTime() : d.CloudTokenExpiry;
        // One minute of margin: an expiry 5 minutes away keeps the token, one 30 seconds away
        // forces a refresh.
        if (!string.IsNullOrEmpty(d.CloudAccessToken) && expiry > DateTime.UtcNow.AddMinutes(1))
            return d.CloudAccessToken;
        if (string.IsNullOrWhiteSpace(d.CloudRefreshToken))
            throw new Exception(d.Display + ": not authorized (no refresh token).");

        // Every type other than Dropbox and GoogleDrive, OneDrive included, goes to the Microsoft
        // endpoint.
        var (url, clientId) = d.Type switch
        {
            DestinationType.Dropbox => ("https://api.dropboxapi.com/oauth2/token", DropboxClientId),
            DestinationType.GoogleDrive => ("https://oauth2.googleapis.com/token", GoogleClientId),
            _ => ("https://login.microsoftonline.com/common/oauth2/v2.0/token", MicrosoftClientId),
        };
        using var resp = await Http.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = d.CloudRefreshToken,
            ["client_id"] = clientId,
        }), ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"OAuth HTTP {(int)resp.StatusCode}: {(body.Length > 400 ? body[..400] : body)}");

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        d.CloudAccessToken = root.GetProperty("access_token").GetString() ?? "";
        // A missing or non-integer expires_in counts as 3600 seconds.
        var secs = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        d.CloudTokenExpiry = DateTime.UtcNow.AddSeconds(secs);
        // The stored refresh token is replaced only when the response carries a non-empty one;
        // otherwise the old one stays.
        if (root.TryGetProperty("refresh_token", out var rt) && !string.IsNullOrEmpty(rt.GetString()))
            d.CloudRefreshToken = rt.GetString()!;
        return d.CloudAccessToken;
    }
}

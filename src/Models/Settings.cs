/*
 * Serializable settings models. One flat Destination class covers local folders, FTP/FTPS/SFTP, S3
 * and cloud drives. DbConnection holds a database connection with an optional SSH tunnel, and
 * SmtpSettings holds mail settings. Every secret field is serialized through
 * ProtectedStringConverter. JsonIgnore members are computed from the stored fields, except
 * LastSeenFingerprint, which holds runtime-only state and is never written out.
 */
using System;
using System.Text.Json.Serialization;

namespace PgBackup.Models;

public sealed class Destination
{
    /// <summary>
    /// New instances get a random 32-hex-digit id, because format "N" has no hyphens.
    /// Deserialization replaces it with the stored id when the JSON contains one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DestinationType Type { get; set; } = DestinationType.LocalFolder;
    public bool Enabled { get; set; } = true;

    // common
    public FtpProtocol Protocol { get; set; } = FtpProtocol.Ftp;
    public int RetentionMonths { get; set; }

    // local
    public string LocalPath { get; set; } = "";

    // FTP / FTPS / SFTP
    public string Host { get; set; } = "";
    /// <summary>
    /// A single port is used for whichever Protocol is chosen.
    /// </summary>
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string Password { get; set; } = "";
    public string RemoteDirectory { get; set; } = "";
    public int? RetentionDays { get; set; }

    // SFTP key auth
    public SftpAuthMode AuthMode { get; set; } = SftpAuthMode.Password;
    public string PrivateKeyPath { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string PrivateKeyPassphrase { get; set; } = "";

    [JsonIgnore]
    public bool IsS3Compat => Type == DestinationType.S3 && !string.IsNullOrWhiteSpace(S3Endpoint);

    // S3 target
    public string S3Endpoint { get; set; } = "";
    public string S3Region { get; set; } = "eu-central-1";
    public string S3Bucket { get; set; } = "";
    public string S3AccessKey { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string S3SecretKey { get; set; } = "";

    // cloud (Dropbox / Google Drive / OneDrive); RemoteDirectory = folder path, "" = root
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string CloudRefreshToken { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string CloudAccessToken { get; set; } = "";   // stored protected
    public System.DateTime CloudTokenExpiry { get; set; }
    public bool OneDriveBusiness { get; set; }
    [JsonIgnore]
    public bool IsCloudAuthorized => !string.IsNullOrWhiteSpace(CloudRefreshToken);
    [JsonIgnore]
    public string CloudPathDisplay { get { var p = (RemoteDirectory ?? "").Trim().Trim('/'); return p.Length == 0 ? "/" : "/" + p; } }

    // connection behaviour
    public int FtpDataMode { get; set; } = 0;
    public int FtpKeepAliveMs { get; set; } = 1000;
    public bool FtpKeepAlive { get; set; }
    public int FtpMaxSpeedKB { get; set; } = 0;
    public string KnownHostFingerprint { get; set; } = "";
    public string KnownHostFingerprintEndpoint { get; set; } = "";
    public bool SftpVerifyFingerprint { get; set; } = false;
    [JsonIgnore]
    public string? LastSeenFingerprint { get; set; }

    /// <summary>
    /// Any Protocol value other than Ftp and Ftps is shown as SFTP.
    /// </summary>
    [JsonIgnore] public string ProtocolName => Protocol switch
    {
        FtpProtocol.Ftp => "FTP", FtpProtocol.Ftps => "FTPS", _ => "SFTP" };
    /// <summary>
    /// FTP-family destinations, and any type not listed, fall to the last arm. S3 trims slashes
    /// from the directory, so bucket "b" with RemoteDirectory "/x/" shows "S3   b/x".
    /// </summary>
    [JsonIgnore] public string Display => Type switch
    {
        DestinationType.LocalFolder => PgBackup.Services.Lang.DestLocal + "   " + LocalPath,
        DestinationType.S3 => "S3   " + S3Bucket + "/" + (RemoteDirectory ?? "").Trim('/'),
        DestinationType.Dropbox => "Dropbox   " + CloudPathDisplay,
        DestinationType.GoogleDrive => "Google Drive   " + CloudPathDisplay,
        DestinationType.OneDrive => (OneDriveBusiness ? "OneDrive (Business)" : "OneDrive") + "   " + CloudPathDisplay,
        _ => $"{ProtocolName}   {Username}@{Host}:{RemoteDirectory}" };
    /// <summary>
    /// Local folders get the folder emoji; every other type shares one fixed character.
    /// </summary>
    [JsonIgnore] public string Icon => Type == DestinationType.LocalFolder ? "📁" : "\uE753";
    [JsonIgnore] public bool IsCloud => Type == DestinationType.Dropbox
        || Type == DestinationType.GoogleDrive || Type == DestinationType.OneDrive;
}

public sealed class DbConnection
{
    public DbEngine Engine { get; set; } = DbEngine.PostgreSql;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Username { get; set; } = "postgres";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string Password { get; set; } = "";
    public string SslMode { get; set; } = "";
    public bool IntegratedSecurity { get; set; }
    public bool MssqlEncrypt { get; set; }
    public bool MssqlTrustCert { get; set; } = true;
    public string MySqlBinDir { get; set; } = "";
    /// <summary>
    /// Zero or less leaves the timeout to the consumer; SshTunnel.Open then uses 15 seconds.
    /// </summary>
    public int ConnectTimeoutSec { get; set; } = 0;
    public string ExtraDumpArgs { get; set; } = "";

    // SSH tunnel
    public bool SshEnabled { get; set; }
    public string SshHost { get; set; } = "";
    public int SshPort { get; set; } = 22;
    public string SshUsername { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string SshPassword { get; set; } = "";
    public string SshKeyFile { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string SshKeyPassphrase { get; set; } = "";
    public VacuumMode Vacuum { get; set; } = VacuumMode.None;

    /// <summary>
    /// MemberwiseClone gives an independent copy here, because every property is a string, number,
    /// bool or enum.
    /// </summary>
    public DbConnection Clone() => (DbConnection)MemberwiseClone();
    /// <summary>
    /// The copy points at the given host and port and has SshEnabled cleared, so it describes a
    /// direct connection. The original stays unchanged.
    /// </summary>
    public DbConnection WithEndpoint(string host, int port)
    {
        var c = (DbConnection)MemberwiseClone();
        c.Host = host; c.Port = port; c.SshEnabled = false;
        return c;
    }
}

public sealed class SmtpSettings
{
    public bool UseBuiltin { get; set; } = true;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string Password { get; set; } = "";
    public string From { get; set; } = "";
}

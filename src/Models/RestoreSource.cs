/*
 * Describes where a restore reads its data and where it writes it. The source is either a local
 * file or a remote file read through an SFTP-type destination. Each item maps a database and a
 * dump file to a target database. A password is serialized through ProtectedStringConverter, next
 * to a Decrypt flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PgBackup.Models;

public sealed class RestoreSource
{
    public bool FromSftp { get; set; }                 // false = local file
    public string LocalFile { get; set; } = "";
    public Destination Sftp { get; set; } = new() { Type = DestinationType.Sftp };
    public string RemoteFile { get; set; } = "";
    public Destination Source { get; set; } = new() { Type = DestinationType.Sftp };
    public List<RestoreItem> Items { get; set; } = new();
    [JsonConverter(typeof(Services.ProtectedStringConverter))]
    public string Password { get; set; } = "";
    public bool Decrypt { get; set; }
    public string TargetDatabase { get; set; } = "";
}

public sealed class RestoreItem
{
    public string Database { get; set; } = "";
    public string File { get; set; } = "";
    public string TargetDatabase { get; set; } = "";
}

/*
 * Holds one database's backup outcome; FileName defaults to empty when omitted.
 */
using PgBackup.Models;
using Renci.SshNet;

namespace PgBackup.Services
{
    public sealed record DbResult(
        string Database,
        bool Success,
        string OutputPath,
        string Message,
        string FileName = "");
}

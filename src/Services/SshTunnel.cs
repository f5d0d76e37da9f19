/*
 * Opens an SSH session described by a DbConnection. It forwards a loopback port chosen by the
 * system to the connection's database Host and Port, which the SSH server connects to. Callers
 * read LocalPort after Open. Disposing the tunnel stops the forward and closes the session.
 */
using Renci.SshNet;
using PgBackup.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace PgBackup.Services;

public sealed class SshTunnel : System.IDisposable
{
    private readonly SshClient _ssh;
    private readonly ForwardedPortLocal _fwd;

    public int LocalPort => (int)_fwd.BoundPort;

    private SshTunnel(SshClient ssh, ForwardedPortLocal fwd)
    {
        _ssh = ssh;
        _fwd = fwd;
    }

    public static SshTunnel Open(DbConnection c)
    {
        var methods = new List<AuthenticationMethod>();
        // A key file, when given, is the only auth method offered. The SSH password is used only
        // when no key file is set.
        if (!string.IsNullOrWhiteSpace(c.SshKeyFile))
        {
            var key = string.IsNullOrEmpty(c.SshKeyPassphrase)
                ? new PrivateKeyFile(c.SshKeyFile)
                : new PrivateKeyFile(c.SshKeyFile, c.SshKeyPassphrase);
            methods.Add(new PrivateKeyAuthenticationMethod(c.SshUsername, key));
        }
        else methods.Add(new PasswordAuthenticationMethod(c.SshUsername, c.SshPassword ?? ""));

        // An SSH port of 0 or less falls back to 22, and a connect timeout of 0 or less falls back
        // to 15 seconds.
        var ssh = new SshClient(new ConnectionInfo(c.SshHost.Trim(), c.SshPort <= 0 ? 22 : c.SshPort,
            c.SshUsername, methods.ToArray())
        {
            Timeout = System.TimeSpan.FromSeconds(c.ConnectTimeoutSec > 0 ? c.ConnectTimeoutSec : 15)
        });
        ssh.Connect();
        try
        {
            // Local port 0 lets the system pick a free port, which LocalPort reads back through
            // BoundPort.
            var fwd = new ForwardedPortLocal("127.0.0.1", 0, c.Host.Trim(), (uint)c.Port);
            ssh.AddForwardedPort(fwd);
            fwd.Start();
            return new SshTunnel(ssh, fwd);
        }
        catch
        {
            // The already connected client is torn down before rethrowing, so a failed forward
            // does not leave the session open.
            try { ssh.Disconnect(); } catch { }
            ssh.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Each step is guarded separately, so a failure stopping the forward still disconnects and
        // disposes the client.
        try { _fwd.Stop(); } catch { }
        try { _ssh.Disconnect(); } catch { }
        try { _ssh.Dispose(); } catch { }
    }
}

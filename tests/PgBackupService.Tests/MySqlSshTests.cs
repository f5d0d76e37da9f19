/*
 * Covers four areas: MySQL or MariaDB dumps where the job chooses the databases itself, and
 * PostgreSQL backups through an SSH tunnel with a right and a wrong password. It also checks what
 * a run is refused or cut to once the trial is over, and how SQL Server connection strings are
 * built. Tunneled switches a connection over to the local SSH server.
 */
using Microsoft.Data.SqlClient;
using PgBackup.Models;
using PgBackup.Services;

namespace PgBackup.Tests;

public class MySqlSshTests
{
    [Fact]
    public void MariaDB_databases_found_by_AllNonSystem_are_dumped_to_sql()
    {
        H.MyDb("myb_one", "mysql-alpha");
        H.MyDb("myb_two", "mysql-beta");
        var dir = H.TempDir();
        // PgJob is given no databases and then switched to MySQL; AllNonSystem makes the job find
        // the databases on the server.
        var job = H.PgJob(dir);
        job.Connection = H.My();
        // --skip-comments drops the dump's "-- Dump completed" trailer, which is checked on
        // myb_two.sql.
        job.Connection.ExtraDumpArgs = "--skip-comments";
        job.SelectionMode = DbSelectionMode.AllNonSystem;
        job.ZipAfterDump = false;
        // NameOnly makes the files plain myb_one.sql and myb_two.sql.
        job.NamePattern = BackupNamePattern.NameOnly;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.Contains("mysql-alpha", File.ReadAllText(Path.Combine(dir, "myb_one.sql")));
        var two = File.ReadAllText(Path.Combine(dir, "myb_two.sql"));
        Assert.Contains("mysql-beta", two);
        Assert.DoesNotContain("-- Dump completed", two);
        // Neither information_schema nor the mysql system database may show up among the dumped
        // objects.
        Assert.DoesNotContain(h.Objects, o => o.Contains("information_schema") || o.Contains("✓ mysql "));
    }

    /// <summary>
    /// Changes the given connection in place and returns that same object.
    /// </summary>
    public static DbConnection Tunneled(DbConnection c)
    {
        c.SshEnabled = true;
        c.SshHost = "127.0.0.1";
        c.SshPort = 2222;
        c.SshUsername = "bkuser";
        c.SshPassword = H.Pw;
        return c;
    }

    [Fact]
    public void PostgreSQL_backup_runs_through_the_ssh_tunnel()
    {
        H.PgDb("pgb_ssh", "tunnel-row");
        var dir = H.TempDir();
        var job = H.PgJob(dir, "pgb_ssh");
        job.Connection = Tunneled(H.Pg());
        // 5432 is the database port as reached from the SSH host.
        job.Connection.Port = 5432;

        var (h, log) = H.RunJob(job);

        Assert.True(h.Success, string.Join('\n', log));
        Assert.Contains(log, l => l.StartsWith("SSH tunnel established (local port "));
        // With the default naming and zipping, the backup is one pgb_ssh_*.zip file.
        Assert.Single(Directory.GetFiles(dir, "pgb_ssh_*.zip"));
    }

    [Fact]
    public void A_wrong_ssh_password_fails_the_run_with_NoteSshFail()
    {
        var job = H.PgJob(H.TempDir(), "postgres");
        job.Connection = Tunneled(H.Pg());
        job.Connection.SshPassword = "wrong";

        var (h, log) = H.RunJob(job);

        Assert.False(h.Success);
        Assert.Equal(Lang.NoteSshFail, h.Note);
        Assert.Contains(log, l => l.StartsWith("[Error] SSH tunnel failed:"));
    }

    [Fact]
    public void After_the_trial_the_tunnel_is_refused_and_databases_are_cut_to_two()
    {
        var tunnel = H.PgJob(H.TempDir(), "postgres");
        tunnel.Connection = Tunneled(H.Pg());
        // Outside the trial the tunnel is refused and the run fails with NoteLicense.
        var (h1, _) = H.RunJob(tunnel, trial: false);
        Assert.False(h1.Success);
        Assert.Equal(Lang.NoteLicense, h1.Note);

        foreach (var db in new[] { "pgb_l1", "pgb_l2", "pgb_l3" }) H.PgDb(db, "x");
        var dir = H.TempDir();
        // Three databases are asked for; only two are dumped, and pgb_l3 is left out.
        var (h2, log) = H.RunJob(H.PgJob(dir, "pgb_l1", "pgb_l2", "pgb_l3"), trial: false);
        Assert.Contains(log, l => l.StartsWith("[Warning] The Free edition backs up at most 2 databases (current: Free)"));
        Assert.Equal(2, h2.DatabaseCount);
        Assert.Equal(2, Directory.GetFiles(dir).Length);
        Assert.DoesNotContain(h2.Objects, o => o.Contains("pgb_l3"));
    }

    [Fact]
    public void SqlServer_connection_string_handles_instances_ports_and_integrated_security()
    {
        // A host with an instance name is kept as the DataSource as is, and port 14330 is not
        // appended.
        var c = new DbConnection { Engine = DbEngine.SqlServer, Host = @"db01\SQLEXPRESS", Port = 14330, Username = "sa", Password = "p" };
        var named = new SqlConnectionStringBuilder(SqlServerEngine.BuildConnectionString(c, "sales"));
        Assert.Equal(@"db01\SQLEXPRESS", named.DataSource);
        Assert.Equal("sales", named.InitialCatalog);
        Assert.Equal(("sa", "p", false), (named.UserID, named.Password, named.IntegratedSecurity));

        c.Host = "db01";
        // Without an instance the port is appended as "db01,14330".
        Assert.Equal("db01,14330", new SqlConnectionStringBuilder(SqlServerEngine.BuildConnectionString(c)).DataSource);
        // Port 1433 leaves the DataSource as just "db01"; integrated security drops the user id,
        // and with no database given the catalog is master.
        c.Port = 1433;
        c.IntegratedSecurity = true;
        var integrated = new SqlConnectionStringBuilder(SqlServerEngine.BuildConnectionString(c));
        Assert.Equal(("db01", "master", true, ""), (integrated.DataSource, integrated.InitialCatalog, integrated.IntegratedSecurity, integrated.UserID));
    }
}

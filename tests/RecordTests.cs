/*
 * Tests for the records the utility keeps in the site's custom WMI classes: the single OOB
 * settings instance, three kinds of share record keyed by IP, share name and launch context,
 * backup file records, and task status records. Each record kind is saved with `persist`, read
 * back with `fetch` by context, and removed with `delete`, and each test checks that only the
 * matching rows change. Most tests build their own `Site` by server name; `Site.Local` instead
 * backs the classes that connect through this machine's settings or name.
 */
using System;
using System.Linq;
using DLC.ConfigUtility.Types;
using sccmutilities;
using Xunit;

public class RecordTests
{
    [Fact]
    public void KeepsTheOobSettings()
    {
        var site = new Site("oob", "OOB");
        var proxy = site.Proxy();
        var connection = site.Connect();
        string error, name, path;
        // No settings instance exists yet, so setting the flag fails and says so in the error.
        SCCMProxy.setWsmanCertificateErrorInfo(connection, true, out error);
        Assert.Equal("Query returned NULL for SMS_Torritix_OOBConfig_Settings instances", error);

        // Creates the one settings instance with the ISO share name and path, the flag set to
        // true, and the DDR path.
        proxy.CreateOobConfigObjectInfo("isos", @"\\files\isos", true, "/inbox", out error);
        Assert.True(SCCMProxy.getWsmanCertificateErrorInfo(connection, out error));
        // Set through one overload and read through the other, so the connection and the
        // server-name forms reach the same instance.
        SCCMProxy.setWsmanCertificateErrorInfo(connection, false, out error);
        Assert.False(SCCMProxy.getWsmanCertificateErrorInfo("oob", string.Empty, null, out error));
        SCCMProxy.setWsmanCertificateErrorInfo("oob", string.Empty, null, true, out error);
        Assert.True(SCCMProxy.getWsmanCertificateErrorInfo(connection, out error));

        SCCMProxy.getIsoShareInfo(connection, out name, out path, out error);
        Assert.Equal(new[] { "isos", @"\\files\isos" }, new[] { name, path });
        // Changes only the share name and path; the check below shows DDRPath kept and no second
        // instance made.
        proxy.setIsoShareInfo("images", @"\\nas\images", out error);
        SCCMProxy.getIsoShareInfo("oob", string.Empty, null, out name, out path, out error);
        Assert.Equal(new[] { "images", @"\\nas\images" }, new[] { name, path });
        proxy.getIsoShareInfo(out name, out path, out error);
        Assert.Equal(new[] { "images", @"\\nas\images" }, new[] { name, path });
        Assert.Equal("/inbox", site.All("SMS_Torritix_OOBConfig_Settings").Single()["DDRPath"]);
    }

    [Fact]
    public void KeepsFirmwareShares()
    {
        var site = new Site("share-ftp", "SHF");
        var shares = new FTPDownloadShareInformation(site.Connect());
        // `persist` takes IP, share name, launch context and user, in that order, and gives true
        // on success.
        Assert.True(shares.persist("127.0.0.30", "firmware", "wizard", "ftpuser"));
        Assert.True(shares.persist("127.0.0.31", "drivers", "wizard", "ftpuser2"));
        Assert.True(shares.persist("127.0.0.32", "other", "console", "ftpuser3"));

        var found = shares.fetch("wizard");
        // Only the two "wizard" records come back, in the order saved; Path joins IP and share as
        // a UNC path, and Replace lets forward slashes pass as well.
        Assert.Equal(new[] { @"\\127.0.0.30\firmware", @"\\127.0.0.31\drivers" }, found.Select(s => s.Path.Replace('/', '\\')));
        Assert.Equal(new[] { "ftpuser", "wizard" }, new[] { found[0].USER, found[0].CTX });
        // The record is found by IP, share and context; the other "wizard" record stays.
        Assert.True(shares.delete("127.0.0.30", "firmware", "wizard"));
        Assert.Equal(new[] { "drivers" }, shares.fetch("wizard").Select(s => s.SHARE));
    }

    [Fact]
    public void KeepsServerProfileShares()
    {
        var site = new Site("share-profile", "SHP");
        var shares = new ImportExportServerProfileShareInformation(site.Connect());
        Assert.True(shares.persist("127.0.0.40", "profiles", "export", "cifsuser"));
        Assert.True(shares.persist("127.0.0.41", "profiles2", "export", "cifsuser"));
        Assert.True(shares.persist("127.0.0.42", "profiles3", "import", "cifsuser"));

        // Two records share the context "export" and come back in the order saved.
        Assert.Equal(new[] { "127.0.0.40", "127.0.0.41" }, shares.fetch("export").Select(s => s.IP));
        Assert.True(shares.delete("127.0.0.41", "profiles2", "export"));
        Assert.Equal(new[] { "profiles" }, shares.fetch("export").Select(s => s.SHARE));
    }

    [Fact]
    public void KeepsLogShares()
    {
        // The default constructor works with the site server this machine's settings name.
        Site.Local("SHL");
        // Built with no connection; it reaches the site that `Site.Local` made.
        var shares = new LCLogsShareInformation();
        Assert.True(shares.persist("127.0.0.50", "logs", "collect", "loguser"));
        Assert.True(shares.persist("127.0.0.51", "logs2", "collect", "loguser"));
        Assert.True(shares.persist("127.0.0.52", "logs3", "other", "loguser"));

        // Path here follows the same `\\ip\share` form as the FTP records.
        Assert.Equal(new[] { @"\\127.0.0.50\logs", @"\\127.0.0.51\logs2" }, shares.fetch("collect").Select(s => s.Path.Replace('/', '\\')));
        Assert.True(shares.delete("127.0.0.50", "logs", "collect"));
        Assert.Equal(new[] { "loguser" }, shares.fetch("collect").Select(s => s.USER));
    }

    [Fact]
    public void KeepsBackupFileRecords()
    {
        var site = new Site("backup-files", "BAK");
        // Built from a server name here and from a connection below; both reach the same records.
        var backups = new BackUpShareManagement("backup-files");
        Assert.True(backups.persist("127.0.0.60", "exports", "export", "/exports/rack1", "first"));
        // The sixth argument is the schedule, which `fetch` hands back through its out parameter.
        Assert.True(backups.persist("127.0.0.60", "exports", "export", "/exports/rack1", "second", "schedule"));
        Assert.True(backups.persist("127.0.0.61", "exports", "export", "/exports/rack1", "third"));
        string schedule;

        // Matching on IP, share and context with no location gives the two .60 records and not the
        // .61 one.
        var byShare = backups.fetch("127.0.0.60", "exports", "export", null, out schedule);
        Assert.Equal(new[] { "first", "second" }, byShare.Select(b => b.FILEPREFIX));
        // IP reads back as the bare address even though this record was saved with a schedule.
        Assert.Equal(new[] { "/exports/rack1", "127.0.0.60", "exports" }, new[] { byShare[1].FILELOCATION, byShare[1].IP, byShare[1].SHARE });
        Assert.Equal("schedule", schedule);
        // An IP that carries "schedule_" before the address still finds the .61 record, here with
        // a null share and a location given.
        var byLocation = new BackUpShareManagement(site.Connect()).fetch("schedule_127.0.0.61", null, "export", "/exports/rack1", out schedule);
        Assert.Equal(new[] { "third" }, byLocation.Select(b => b.FILEPREFIX));

        // The prefix picks "second" alone; a delete without a prefix, as for .61 next, removes
        // every record for that share.
        Assert.True(backups.delete("schedule_127.0.0.60", "exports", "export", "second"));
        Assert.True(backups.delete("127.0.0.61", "exports", "export"));
        Assert.Equal(new[] { "first" }, site.All("SMS_Torritix_ImportExportServerProfile_BackupFile_Information").Select(b => b["BackupFilePrefix"]));
    }

    [Fact]
    public void KeepsTaskStatusRecords()
    {
        Site.Local("TSK");
        // Reached through the machine name, so it uses the site that `Site.Local` made.
        var workflow = DLCIWorkFlowManagement.GetDLCIWorkFlowManagement(Environment.MachineName);
        // The second argument is what is stored as HostName, as the check below shows.
        var task = new RETask("SRV0001", "SRV0001_Export");
        Assert.True(workflow.CreateTaskStatusObject("Running", task));
        Assert.True(workflow.CreateTaskStatusObject("Done", new RETask("SRV00010", "SRV00010_Export")));

        var found = workflow.GetTaskStatusObjectByHostName("SRV0001");
        // The lookup for "SRV0001" also returns "SRV00010_Export", so it matches more than the
        // exact name; the records come back in the order created.
        Assert.Equal(new[] { "SRV0001_Export", "SRV00010_Export" }, found.Select(t => t.HostName));
        // TaskType is stored as the task's ToString() text.
        Assert.Equal(new[] { "Running", task.ToString() }, new[] { found[0].Status, found[0].TaskType });
        // Deletes by the full stored HostName, so the record for SRV00010 is kept.
        Assert.True(workflow.DeleteTaskStatusObject("SRV0001_Export"));
        Assert.Equal(new[] { "Done" }, workflow.GetTaskStatusObjectByHostName("SRV0001").Select(t => t.Status));
    }
}

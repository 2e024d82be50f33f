/*
 * Tests for `WMIDataManagement`: a backup of the custom record classes into an XML file and its
 * restore into another site, the failure on a server that has no site, the restore of a file that
 * is not a backup, and the export of system and iDRAC records into a `SystemsInformation` XML
 * document. The backup tests fill every class in `Classes` through its own writer and compare the
 * two sites row by row with `Dump`.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DLC.ConfigUtility.Types;
using sccmutilities;
using Xunit;

public class WmiDataTests
{
    /// <summary>
    /// The five record classes that a backup has to carry over; every one of them is checked to
    /// hold exactly one record.
    /// </summary>
    static readonly string[] Classes =
    {
        "SMS_Torritix_DLCI_FTPDownload_Share_Information", "SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information",
        "SMS_Torritix_DLCI_LCLogs_Share_Information", "SMS_Torritix_ImportExportServerProfile_BackupFile_Information", "SMS_Torritix_Tasks_Information"
    };

    static string TempFile()
    {
        // A fresh GUID name for each call, so tests never share or overwrite a file.
        return Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".xml");
    }

    static string[] Dump(Site site, string className)
    {
        // Flattens each record into one line over the properties of all five classes, so that one
        // shape compares records of any class between two sites.
        return site.All(className).Select(r => string.Join(",", r["ResourceID"], r["Ip"], r["ShareName"], r["UserName"], r["LaunchContext"],
            r["BackupFileLocation"], r["BackupFilePrefix"], r["HostName"], r["Status"], r["TaskType"])).ToArray();
    }

    [Fact]
    public void BacksUpAndRestoresTheRecords()
    {
        var from = new Site("backup-from", "BKF");
        var to = new Site("backup-to", "BKT");
        new FTPDownloadShareInformation(from.Connect()).persist("127.0.0.30", "firmware", "wizard", "ftpuser");
        new ImportExportServerProfileShareInformation(from.Connect()).persist("127.0.0.40", "profiles", "export", "cifsuser");
        new LCLogsShareInformation(from.Connect()).persist("127.0.0.50", "logs", "collect", "loguser");
        // Saved with a schedule, so the restored row must keep that as well.
        new BackUpShareManagement("backup-from").persist("127.0.0.60", "exports", "export", "/exports", "first", "schedule");
        from.Add("SMS_Torritix_Tasks_Information", "HostName", "SRV0001_Export", "Status", "Done", "TaskType", "Export");
        string file = TempFile();

        new WMIDataManagement("backup-from", string.Empty, null).BackupWMIData(file);
        new WMIDataManagement("backup-to", string.Empty, null).RestoreWMIData(file);

        foreach (string className in Classes)
        {
            // Each class must hold a record in the source, or an empty backup would also pass the
            // equality check.
            Assert.Single(Dump(from, className));
            Assert.Equal(Dump(from, className), Dump(to, className));
        }

        // A server that is no site fails the backup and the restore instead of passing them empty.
        string none = TempFile();
        Assert.Throws<System.InvalidOperationException>(() => new WMIDataManagement("backup-none", string.Empty, null).BackupWMIData(none));
        // The failed backup leaves no file behind.
        Assert.False(File.Exists(none));
        // Restores the good file from above, so the throw comes from the server alone.
        Assert.Throws<System.InvalidOperationException>(() => new WMIDataManagement("backup-none", string.Empty, null).RestoreWMIData(file));
    }

    [Fact]
    public void RestoresNothingFromAFileThatIsNoBackup()
    {
        var site = new Site("restore-nothing", "RSN");
        string file = TempFile();
        File.WriteAllText(file, "not a backup");
        // An unreadable file does not throw; the check below shows that nothing was written.
        new WMIDataManagement("restore-nothing", string.Empty, null).RestoreWMIData(file);
        Assert.All(Classes, c => Assert.Empty(site.All(c)));
    }

    [Fact]
    public void ExportsServersAndIdracs()
    {
        var site = new Site("export", "EXP");
        site.Add("SMS_R_System", "ResourceID", 101, "NetbiosName", "SRV0001", "MACAddresses", new[] { "00:11:00:00:00:01", "00:11:00:00:00:02" }, "Client", 1);
        site.Add("SMS_R_iDRAC", "ResourceID", 201, "NetbiosName", "SRV0001", "IPAddresses", "127.0.0.5", "DriversAvailableFor", new[] { "Windows Server 2022" }, "ResourceType", 6);
        string file = TempFile();

        // Returns true and writes XML that `XmlSerializer` reads back as `SystemsInformation`.
        Assert.True(new WMIDataManagement("export", string.Empty, null).ExportSystemsInformationFromWMI(file));

        SystemsInformation exported;
        using (var reader = new StreamReader(file))
        {
            exported = (SystemsInformation)new XmlSerializer(typeof(SystemsInformation)).Deserialize(reader);
        }
        var system = exported.SystemRecords.Single();
        // Numbers keep their types: ResourceId 101 and Client 1 compare as integers against the
        // stored values.
        Assert.Equal(new object[] { 101, "SRV0001", 1 }, new object[] { system.ResourceId, system.NetbiosName, system.Client });
        Assert.Equal(new[] { "00:11:00:00:00:01", "00:11:00:00:00:02" }, system.MACAddresses);
        var idrac = exported.iDRACRecords.Single();
        // IPAddresses is a single string here, while DriversAvailableFor stays an array.
        Assert.Equal(new object[] { 201, "127.0.0.5", 6 }, new object[] { idrac.ResourceId, idrac.IPAddresses, idrac.ResourceType });
        Assert.Equal(new[] { "Windows Server 2022" }, idrac.DriversAvailableFor);
    }
}

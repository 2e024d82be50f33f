using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using sccmutilities;
using wsmanutilities;
using Xunit;

public class DiscoveryTests
{
    // The controllers' platform GUID and the SMBIOS GUID it converts to.
    const string PlatformGuid = "00112233-4455-6677-8899-aabbccddeeff";
    /// <summary>
    /// Per these constants, the GUID the controllers report is expected to appear in records and
    /// DDRs in this form.
    /// </summary>
    const string SmbiosGuid = "CCDDEEFF-AABB-8899-7766-554433221100";

    static StandInController Controller(string user, string password)
    {
        // Two host MACs and one controller MAC, so tests can tell which source a written address
        // came from.
        return new StandInController
        {
            UserName = user,
            Password = password,
            HostMacAddresses = new[] { "00:11:00:00:01:01", "00:11:00:00:01:02" },
            IdracMacAddresses = new[] { "00:AA:00:00:01:01" },
            SubnetMask = "255.0.0.0",
            SystemView = new SystemView { ServiceTag = "SVC0101", NodeID = "N101", PlatformGUID = PlatformGuid, Model = "R740" },
            DriversAvailableFor = new[] { "Windows Server 2022" },
            DriverPackVersion = "1.2"
        };
    }

    /// <summary>A site that knows its WS-Man account and one iDRAC, with a DDR inbox.</summary>
    static Site Prepared(string server, string code, out string inbox)
    {
        var site = new Site(server, code);
        inbox = site.Inbox();
        string error;
        // The account that discovery later moves the controller onto.
        site.Proxy().CreateWsManCredentialInfo("idrac", Site.Secure("Pa55"), out error);
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0100", "IPAddresses", "127.0.0.100");
        return site;
    }

    [Fact]
    public void DiscoversAServer()
    {
        string inbox, error;
        var site = Prepared("discovery", "DSC", out inbox);
        // The controller starts out with the temporary account, which discovery is expected to use
        // to log in.
        var controller = Controller(SCCMProxy.iDracTempUName, SCCMProxy.iDracTempUPas);
        StandInController.Add("127.0.1.1", controller);

        Assert.True(SCCMProxy.CreateNewDDR("SRV0101", "discovery", @"CORP\sccm", Site.Secure("pw"),
            new[] { "127.0.1.1" }, new string[0], new string[0], "DSC", new string[0], out error));

        // After discovery the controller's own account has been changed to the stored WS-Man
        // account.
        Assert.Equal(new[] { "idrac", "Pa55" }, new[] { controller.UserName, controller.Password });
        var system = site.Find("SMS_R_System", "NetbiosName", "SRV0101");
        Assert.Equal(SmbiosGuid, system["SMBIOSGUID"]);
        // The system record keeps only the first host MAC, while the DDR below carries both.
        Assert.Equal(new[] { "00:11:00:00:01:01" }, system["MACAddresses"]);
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:11:00:00:01:01|00:11:00:00:01:02", File.ReadAllText(Path.Combine(inbox, "SRV0101.ddr")));
        string idrac = File.ReadAllText(Path.Combine(inbox, "Idrac-SRV0101.ddr"));
        Assert.Contains("ProvisioningMethod|ADDPROP_NAME|64|Discovered", idrac);
        Assert.Contains("Service Tag|ADDPROP_NONE|64|SVC0101", idrac);
        Assert.Contains("IP Subnets|ADDPROP_REPLACE|64|255.0.0.0", idrac);
        Assert.Contains("Drivers Available For|ADDPROP_ARRAY|128|Windows Server 2022", idrac);
        // Discovery also creates the parent collection.
        Assert.Contains("All Torritix LC Controllers", SCCMProxy.getCollectionNames(site.Connect(), out error));
    }

    [Fact]
    public void ImportsServers()
    {
        string inbox, error;
        var site = Prepared("import", "IMP", out inbox);
        // The site already knows the server's first MAC under another name.
        site.Add("SMS_R_System", "ResourceID", 16777300, "NetbiosName", "web0201", "MACAddresses", new[] { "00:11:00:00:01:01" });
        StandInController.Add("127.0.2.1", Controller("idrac", "Pa55"));
        StandInController.Add("127.0.2.3", Controller("idrac", "Pa55"));
        // This iDRAC gives its platform GUID without dashes, which the conversion cannot read.
        var undashed = Controller("idrac", "Pa55");
        undashed.SystemView.PlatformGUID = PlatformGuid.Replace("-", string.Empty);
        StandInController.Add("127.0.2.4", undashed);
        // Each of the four slots is then given a new unsignalled event, and the calls below pass
        // indexes 0 to 3, one per slot.
        SCCMProxy.CreateDoneEvents(4);
        for (int i = 0; i < 4; i++)
        {
            SCCMProxy._doneEvents[i] = new ManualResetEvent(false);
        }
        var results = new List<KeyValuePair<string, string>>();
        // Results arrive from worker threads, so the list is locked; each one is the controller IP
        // address paired with an error text that is empty on success.
        SCCMProxy.DDRWriteCompletedDelegate listener = result =>
        {
            lock (results)
            {
                results.Add((KeyValuePair<string, string>)result);
            }
        };
        SCCMProxy.WriteCompleted += listener;
        try
        {
            Assert.True(SCCMProxy.CreateNewDDRForImportTorritixServers("SRV0201", "import", @"CORP\sccm", Site.Secure("pw"), new[] { "127.0.2.1" },
                new string[0], new string[0], "IMP", new string[0], out error, "Rack 7", 0, true, "SVC0201", "N201", "Custom", "q7"));
            Assert.True(SCCMProxy.CreateNewDDRForImportTorritixServers("SRV0202", "import", @"CORP\sccm", Site.Secure("pw"), new[] { "127.0.2.99" },
                new string[0], new string[0], "IMP", new string[0], out error, "Rack 7", 1, true, "SVC0202", "N202", "Custom", "q7"));
            // An account with no domain part.
            Assert.True(SCCMProxy.CreateNewDDRForImportTorritixServers("SRV0203", "import", "sccm", Site.Secure("pw"), new[] { "127.0.2.3" },
                new string[0], new string[0], "IMP", new string[0], out error, "Rack 7", 2, true, "SVC0203", "N203", "Custom", "q7"));
            Assert.True(SCCMProxy.CreateNewDDRForImportTorritixServers("SRV0204", "import", @"CORP\sccm", Site.Secure("pw"), new[] { "127.0.2.4" },
                new string[0], new string[0], "IMP", new string[0], out error, "Rack 7", 3, true, "SVC0204", "N204", "Custom", "q7"));
            // Waits up to 60 s for every job's slot, then separately up to 30 s for all four
            // listener results.
            Assert.True(WaitHandle.WaitAll(SCCMProxy._doneEvents, 60000));
            Assert.True(SpinWait.SpinUntil(() => results.Count == 4, 30000));
            Assert.Contains(new KeyValuePair<string, string>("127.0.2.1", string.Empty), results);
            Assert.Contains(new KeyValuePair<string, string>("127.0.2.99", "Unable to determine mac address for host SRV0202"), results);
            Assert.Contains(new KeyValuePair<string, string>("127.0.2.3", string.Empty), results);
            Assert.True(File.Exists(Path.Combine(inbox, "Idrac-SRV0203.ddr")));
            // A failure inside the import comes back as its result.
            Assert.Contains(results, r => r.Key == "127.0.2.4" && r.Value.Length > 0);

            // With no system record of its name, the server gets an iDRAC DDR only.
            Assert.False(File.Exists(Path.Combine(inbox, "SRV0201.ddr")));
            string idrac = File.ReadAllText(Path.Combine(inbox, "Idrac-SRV0201.ddr"));
            Assert.Contains("ProvisioningMethod|ADDPROP_NAME|64|Imported", idrac);
            Assert.Contains("SMBIOS GUID|ADDPROP_NONE|64|" + SmbiosGuid, idrac);
            // The last argument of the import call is written as CustomCollectionName.
            Assert.Contains("CustomCollectionName|ADDPROP_NONE|128|q7", idrac);

            // Once the result is in, the import and custom collections are made.
            Assert.True(SpinWait.SpinUntil(() => site.All("SMS_Collection").Any(c => Equals(c["Name"], "Custom")), 180000));
            Assert.Contains("Rack 7", SCCMProxy.getCollectionNames(site.Connect(), out error));
            // The custom collection's rule name is "Torritix_Custom_Collection_" followed by the
            // collection name.
            Assert.Equal(new[] { "Torritix_Custom_Collection_Custom" }, site.Rules("Custom").Select(r => r.Split(':')[0]));
        }
        finally
        {
            // `WriteCompleted` is static, so the listener is removed even when an assertion fails.
            SCCMProxy.WriteCompleted -= listener;
        }
    }

    [Fact]
    public void FillsMissingSmbiosGuids()
    {
        string inbox;
        var site = Prepared("fill-guids", "FIL", out inbox);
        site.Add("SMS_Collection", "CollectionID", "FIL00001", "Name", "All Torritix Lifecycle Controller Servers");
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0301", "IPAddresses", "127.0.3.1", "MACAddresses", new[] { "00:AA:00:00:01:01" });
        // Controller and system records share the name SRV0301 but hold different MACs and no
        // SMBIOS GUID.
        site.Add("SMS_R_System", "ResourceID", 301, "NetbiosName", "SRV0301", "SMSUniqueIdentifier", "GUID:301", "MACAddresses", new[] { "00:11:00:00:01:02" });
        StandInController.Add("127.0.3.1", Controller("idrac", "Pa55"));

        // Without a DDR path in the site's settings the run fails.
        site.All("SMS_Torritix_OOBConfig_Settings").Single().Delete();
        Assert.False(site.Proxy().UpdateServerEntries());
        // Recreating the inbox restores the DDR path, and the same call then succeeds.
        inbox = site.Inbox();
        Assert.True(site.Proxy().UpdateServerEntries());

        string idrac = File.ReadAllText(Path.Combine(inbox, "Idrac-SRV0301.ddr"));
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:AA:00:00:01:01", idrac);
        Assert.Contains("SMBIOS GUID|ADDPROP_NONE|64|" + SmbiosGuid, idrac);
        Assert.Contains("Model|ADDPROP_NONE|64|R740", idrac);
        // The system DDR here is named System-<name>.ddr and carries the system's unique
        // identifier together with the GUID read from the controller.
        string system = File.ReadAllText(Path.Combine(inbox, "System-SRV0301.ddr"));
        Assert.Contains("SMS Unique Identifier|ADDPROP_NONE|64|GUID:301", system);
        Assert.Contains("SMBIOS GUID|ADDPROP_NONE|64|" + SmbiosGuid, system);
    }
}

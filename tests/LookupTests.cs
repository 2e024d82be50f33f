/*
 * Tests for the lookups of `SCCMProxy` run against an in-memory `Site` that is filled with records
 * by class and property name. `Inventory` builds two servers: one whose iDRAC record is found
 * through a shared SMBIOS GUID, and one whose iDRAC record is found only by name. The other facts
 * cover WQL parsing, machine variables, site facts read from the registry, boot images,
 * advertisements inherited along a collection tree, collection members, and deleting a server
 * together with its iDRAC record. Each test builds its `Site` under its own server name, and
 * `Proxy()` or `Connect()` then reaches that site.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using sccmutilities;
using Xunit;

public class LookupTests
{
    /// <summary>
    /// Shared by web01 and SRV0001 in `Inventory`, so that any lookup from one to the other must go
    /// through this value.
    /// </summary>
    const string Guid = "4C4C4544-0031-3010-8052-B2C04F313233";

    /// <summary>
    /// web01 has an SMBIOS GUID that its iDRAC SRV0001 shares; SRV0002 has none, and its iDRAC
    /// goes by the same name.
    /// </summary>
    static Site Inventory(string server)
    {
        var site = new Site(server, "INV");
        // Two MAC addresses, so that the checks below can tell a match on the second entry from a
        // match on the first alone.
        site.Add("SMS_R_System", "ResourceID", 101, "NetbiosName", "web01", "SMBIOSGUID", Guid, "MACAddresses", new[] { "00:11:22:33:44:55", "00:11:22:33:44:56" });
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0001", "SMBIOSGUID", Guid, "IPAddresses", "127.0.0.5", "ProvisioningMethod", "Discovered",
            "DriversAvailableFor", new[] { "Windows Server 2019", "Red Hat 8", "Windows Server 2022" });
        // No SMBIOSGUID here, so every iDRAC lookup for 102 has to fall back to the name.
        site.Add("SMS_R_System", "ResourceID", 102, "NetbiosName", "SRV0002", "MACAddresses", new[] { "00:11:22:33:44:57" });
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0002", "IPAddresses", "127.0.0.6");
        return site;
    }

    [Fact]
    public void LooksUpASystem()
    {
        var site = Inventory("look-system");
        var proxy = site.Proxy();
        string error;
        Assert.Equal("101", proxy.getResourceIDFromHostName("web01", out error));
        // The differently cased method name is a separate member and is called as it stands.
        Assert.Equal("102", proxy.getresourceIdFromHostname("SRV0002", out error));
        Assert.Equal("web01", proxy.getHostNameFromResourceID("101", out error));
        // An instance overload that takes three leading arguments before the resource ID; with all
        // three null it still finds SRV0002.
        Assert.Equal("SRV0002", proxy.getHostNameFromResourceID(null, null, null, "102", out error));
        // web01 (101) has no iDRAC of its own name, so SRV0001 can only come from the shared GUID;
        // for 102 the same call gets SRV0002 through the name instead.
        Assert.Equal("SRV0001", proxy.getSvcTagFromResourceID("101", out error));
        Assert.Equal("SRV0002", proxy.getSvcTagFromResourceID("102", out error));
        Assert.Equal(Guid, proxy.getSmBiosGuidFromHostname("web01", out error));
        // A system without SMBIOSGUID gives null here, not an empty string.
        Assert.Null(proxy.getSmBiosGuidFromHostname("SRV0002", out error));
        Assert.Equal(Guid, proxy.GetSmBiosGuidFromResourceID("101", out error));
        // Although called with a host name and named for the iDRAC, the call returns web01's own
        // MACAddresses in their stored order.
        Assert.Equal(new[] { "00:11:22:33:44:55", "00:11:22:33:44:56" }, proxy.GetIdracMacAddresses("web01", out error));
        // The address given is the second of web01's two, so a match on any entry of the array
        // counts.
        Assert.True(SCCMProxy.doesHostExistInSCCM(site.Connect(), "00:11:22:33:44:56", out error));
        Assert.False(SCCMProxy.doesHostExistInSCCM(site.Connect(), "00:11:22:33:44:99", out error));
    }

    [Fact]
    public void LooksUpAnIdrac()
    {
        var site = Inventory("look-idrac");
        var proxy = site.Proxy();
        string error;
        // SRV0001 has ProvisioningMethod "Discovered" and gives true; SRV0002 has no such property
        // and gives false, with the message checked next.
        Assert.True(proxy.getProvisionMethodFromHostname("SRV0001", out error));
        Assert.False(proxy.getProvisionMethodFromHostname("SRV0002", out error));
        Assert.Equal("No provisioningMethod in SMS_R_IDRAC", error);
        Assert.Equal("127.0.0.5", proxy.getIdracKeyValuePairs("SRV0001", out error)["IPAddresses"]);
        // The static overload takes a server name, an empty string and null before the host name,
        // and returns the same dictionary as the instance method.
        Assert.Equal("Discovered", SCCMProxy.getIdracKeyValuePairs("look-idrac", string.Empty, null, "SRV0001", out error)["ProvisioningMethod"]);
        // The argument is a system host name, not a GUID: web01 resolves to its SMBIOSGUID, and
        // that GUID resolves to SRV0001.
        Assert.Equal("SRV0001", proxy.getIdracKeyValuePairsFromGuid("web01", out error)["NetbiosName"]);
        var unconnected = new SCCMProxy("look-no-site", string.Empty, null);
        // This proxy is built for a server that has no site, so the answer can only come from the
        // connection passed in.
        Assert.Equal("SRV0001", unconnected.getIdracKeyValuePairsFromGuid(site.Connect(), "web01", out error)["NetbiosName"]);
        // 101 reaches SRV0001 through the GUID, and 102 reaches SRV0002 through the name, the same
        // two paths that `getSvcTagFromResourceID` takes.
        Assert.Equal("SRV0001", proxy.GetiDRACPropertyList("101")["NetbiosName"]);
        Assert.Equal("SRV0002", proxy.GetiDRACPropertyList("102")["NetbiosName"]);
        // From the three stored entries the "Red Hat 8" entry is dropped, and the other two keep
        // their order.
        Assert.Equal(new[] { "Windows Server 2019", "Windows Server 2022" }, proxy.getDriverPackListForIdrac("web01", out error));
        Assert.Equal("127.0.0.6", SCCMProxy.getIdracIPAddress("look-idrac", string.Empty, null, "SRV0002", out error));
        Assert.Equal("127.0.0.5", proxy.getIdracIPAddress("SRV0001", out error));
        // A host with no iDRAC gives an empty string, not null, and puts the reason into the
        // error.
        Assert.Equal(string.Empty, SCCMProxy.getIdracIPAddress(site.Connect(), "SRV0009", out error));
        Assert.Equal("No IDrac found for host SRV0009", error);
        // Looked up by the GUID itself: SRV0001 carries that GUID and has IPAddresses 127.0.0.5.
        Assert.Equal("127.0.0.5", proxy.getIdracIPAddressFromGUID(Guid, out error));
    }

    [Fact]
    public void FollowsTheWqlRules()
    {
        var site = Inventory("wql-rules");
        // A name with both a single quote and a backslash, for the escaping check below.
        site.Add("SMS_R_System", "ResourceID", 103, "NetbiosName", @"it's\x", "SMBIOSGUID", "AAAAAAAA-BBBB-1111-2222-333344445555");
        // The first ten characters differ from 103's GUID ("AAAAAAAA-B" against "FFFFFFFF-F"), and
        // the rest are the same.
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0003", "SMBIOSGUID", "FFFFFFFF-FBBB-1111-2222-333344445555");
        var proxy = site.Proxy();
        string error;

        // Quotes and backslashes in a name are escaped, and the escapes read back as the name.
        Assert.Equal("103", proxy.getResourceIDFromHostName(@"it's\x", out error));
        // An iDRAC matches on the SMBIOS GUID from the 11th character on.
        Assert.Equal("SRV0003", proxy.getSvcTagFromResourceID("103", out error));
        // Both names in the IN list exist in SMS_R_System, so the count is two.
        Assert.Equal(2, proxy.execWmiQueryWrapper("SELECT * FROM SMS_R_System WHERE NetbiosName IN ('web01', 'SRV0002')", out error).Count);
        // SRV0003's GUID starts with F and drops out; SRV0002 passes through IS NULL and SRV0001
        // through NOT LIKE; DESC then puts SRV0002 first.
        Assert.Equal(new[] { "SRV0002", "SRV0001" },
            SCCMProxy.execWmiQueryWrapper(site.Connect(), "SELECT * FROM SMS_R_iDRAC WHERE SMBIOSGUID IS NULL OR NOT SMBIOSGUID LIKE 'F%' ORDER BY NetbiosName DESC", out error)
                .Select(r => r["NetbiosName"].StringValue));

        // A query cut off after WHERE gives an empty collection and an error text instead of
        // throwing.
        Assert.Empty(proxy.execWmiQueryWrapper("SELECT * FROM SMS_R_System WHERE", out error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void ReadsMachineVariables()
    {
        var site = Inventory("machine-vars");
        // The class path joins the server and the site code of this `Site` in the form
        // `root\sms\site_<code>`, so the instances belong to this site.
        var first = new System.Management.ManagementClass(@"\\machine-vars\root\sms\site_INV:SMS_MachineVariable").CreateInstance();
        first["Name"] = "OSDComputerName";
        first["Value"] = "web01";
        var second = new System.Management.ManagementClass(@"\\machine-vars\root\sms\site_INV:SMS_MachineVariable").CreateInstance();
        second["Name"] = "Role";
        second["Value"] = "Web";
        // The variables are embedded objects in an array that is keyed by ResourceID 101, web01's
        // ID.
        site.Add("SMS_MachineSettings", "ResourceID", 101, "MachineVariables", new[] { first, second });

        // The host name has to be resolved to ResourceID 101 before the settings record can be
        // found; the result maps each variable's Name to its Value.
        var variables = site.Proxy().GetMachineVariables("web01");
        Assert.Equal(new Dictionary<string, string> { { "OSDComputerName", "web01" }, { "Role", "Web" } }, variables);
    }

    [Fact]
    public void ReadsSiteFacts()
    {
        var site = new Site("site-facts", "FCT");
        // Two sites on one provider: only FCT matches the code that this `Site` was built with, so
        // the expected name is "Primary", not "Central".
        site.Add("SMS_Site", "SiteCode", "CAS", "SiteName", "Central", "Type", 4);
        site.Add("SMS_Site", "SiteCode", "FCT", "SiteName", "Primary", "Type", 2);
        string error;
        Assert.Equal("Primary", SCCMProxy.getSmsSiteName(site.Connect()));
        Assert.Equal("Primary", SCCMProxy.getSmsSiteName("site-facts", string.Empty, null, out error));
        // A server with no site gives an empty string and the connection message, not an
        // exception.
        Assert.Equal(string.Empty, SCCMProxy.getSmsSiteName("no-site", string.Empty, null, out error));
        Assert.Equal("Unable to connect to SMS_Provider", error);

        // Checked before the key below is written, so this expects a machine without that registry
        // key.
        Assert.False(SCCMProxy.isConsoleInstalled());
        // The path and the three value names are the ones this test makes `isConsoleInstalled` and
        // `getSmsSiteCodeAndName` see.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\SMS\Identification"))
        {
            key.SetValue("Installation Directory", "/opt/sms");
            key.SetValue("Site Server", "site-facts");
            key.SetValue("Site Code", "FCT");
        }
        try
        {
            Assert.True(SCCMProxy.isConsoleInstalled());
            string code, name;
            SCCMProxy.getSmsSiteCodeAndName(site.Connect(), out code, out name);
            // The pair equals both the registry values and this site's own server and code, so the
            // check does not tell which of the two sources is read.
            Assert.Equal(new[] { "FCT", "site-facts" }, new[] { code, name });
        }
        finally
        {
            // Deletes the whole SMS subtree even when an assert fails, so that later tests again
            // see no console.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\SMS");
        }
    }

    [Fact]
    public void ListsBootImagesAndTaskSequences()
    {
        var site = new Site("boot", "BOO");
        site.Add("SMS_BootImagePackage", "Name", "WinPE x86");
        site.Add("SMS_BootImagePackage", "Name", "WinPE x64");
        site.Add("SMS_TaskSequencePackage", "Name", "Deploy 2022", "BootImageID", "BOO00002");
        string error;
        // x86 was added first but is expected second, so the names do not come back in the order
        // of insertion.
        Assert.Equal(new[] { "WinPE x64", "WinPE x86" }, SCCMProxy.getBootImageNames(site.Connect(), out error));
        Assert.Equal(new[] { "WinPE x64", "WinPE x86" }, SCCMProxy.getBootImageNames("boot", string.Empty, null, out error));
        // The dictionary maps each task sequence name to its BootImageID.
        Assert.Equal("BOO00002", SCCMProxy.getTaskSeqAndBootImages("boot", string.Empty, null, out error)["Deploy 2022"]);
        Assert.Equal("BOO00002", SCCMProxy.getTaskSeqAndBootImages(site.Connect(), out error)["Deploy 2022"]);
    }

    [Fact]
    public void FindsAdvertisements()
    {
        var site = new Site("adverts", "ADV");
        site.Add("SMS_Collection", "CollectionID", "ADV00010", "Name", "Parent");
        site.Add("SMS_Collection", "CollectionID", "ADV00011", "Name", "Child");
        // The tree runs COLLROOT → ADV00010 → ADV00011, and the advertisement lookups below climb
        // it.
        site.Add("SMS_CollectToSubCollect", "parentCollectionID", "COLLROOT", "subCollectionID", "ADV00010");
        site.Add("SMS_CollectToSubCollect", "parentCollectionID", "ADV00010", "subCollectionID", "ADV00011");
        // AdvertFlags 32 is expected to read as MandatoryCountdown "True", and the 0 on "Patch" as
        // "False".
        site.Add("SMS_Advertisement", "AdvertisementName", "Deploy OS", "CollectionID", "ADV00011", "PresentTime", "20261201000000.000000+***",
            "ExpirationTime", "20271201000000.000000+***", "AdvertFlags", 32, "IncludeSubCollection", false);
        // IncludeSubCollection is true only here, which lets "Patch" reach the child ADV00011.
        site.Add("SMS_Advertisement", "AdvertisementName", "Patch", "CollectionID", "ADV00010", "AdvertFlags", 0, "IncludeSubCollection", true);
        var proxy = site.Proxy();
        string error;

        var names = SCCMProxy.getAdvertAndCollectionNames("adverts", string.Empty, null, out error);
        // Each advertisement name maps to the Name of the collection it targets, not to its
        // CollectionID.
        Assert.Equal(new Dictionary<string, string> { { "Deploy OS", "Child" }, { "Patch", "Parent" } }, names);
        Assert.Equal("Child", SCCMProxy.getAdvertProps("Deploy OS", "adverts", string.Empty, null, out error)["TARGETTEDCOLLECTION"]);
        var props = proxy.getAdvertProps("Deploy OS", out error);
        Assert.Equal(new[] { "ADV00011", "True", "Child" }, new[] { props["CollectionID"], props["MandatoryCountdown"], props["TARGETTEDCOLLECTION"] });
        Assert.Equal("False", proxy.getAdvertProps("Patch", out error)["MandatoryCountdown"]);

        // The static overload lists only advertisements aimed straight at ADV00011, so the
        // inherited "Patch" is missing here, unlike the instance call below.
        Assert.Equal(new[] { "Deploy OS" }, SCCMProxy.getAdvertForCollectionId("ADV00011", "adverts", string.Empty, null, out error));
        // Only the direct parent comes back; COLLROOT has no SMS_Collection record and is not
        // listed.
        Assert.Equal(new[] { "ADV00010" }, proxy.getAllParentCollectionIDs("ADV00011", out error));
        // "Deploy OS" targets ADV00011 itself; "Patch" comes from parent ADV00010 because its
        // IncludeSubCollection is true.
        Assert.Equal(new[] { "Deploy OS", "Patch" }, proxy.getAdvertForCollectionId("ADV00011", out error));
        // The parent has advertisements of its own but none inherited, which is no error.
        Assert.Equal(new[] { "Patch" }, proxy.getAdvertForCollectionId("ADV00010", out error));
        Assert.Equal(string.Empty, error);

        // Two advertisements of one name.
        site.Add("SMS_Advertisement", "AdvertisementName", "Patch", "CollectionID", "ADV00011", "AdvertFlags", 0, "IncludeSubCollection", false);
        // The duplicate does not throw, and each name appears once as a key.
        Assert.Equal(new[] { "Deploy OS", "Patch" }, SCCMProxy.getAdvertAndCollectionNames(site.Connect(), out error).Keys);
    }

    [Fact]
    public void ListsCollectionMembers()
    {
        var site = new Site("members", "MEM");
        site.Add("SMS_Collection", "CollectionID", "MEM00001", "Name", "Racks");
        site.Add("SMS_FullCollectionMembership", "CollectionID", "MEM00001", "Name", "web01", "IsClient", true);
        site.Add("SMS_FullCollectionMembership", "CollectionID", "MEM00001", "Name", "SRV0002", "IsClient", false);
        // The same name as the line above in another case, to show where case matters.
        site.Add("SMS_FullCollectionMembership", "CollectionID", "MEM00001", "Name", "srv0002", "IsClient", false);
        // Belongs to MEM00002, so no lookup for MEM00001 may return it.
        site.Add("SMS_FullCollectionMembership", "CollectionID", "MEM00002", "Name", "other");
        string error;
        var all = new[] { "web01", "SRV0002", "srv0002" };

        // The static overloads return every member as stored, both case variants included.
        Assert.Equal(all, SCCMProxy.getHostNamesForCollectionID(site.Connect(), "MEM00001", out error));
        Assert.Equal(all, SCCMProxy.getHostNamesForCollectionID("members", string.Empty, null, "MEM00001", out error));
        // The instance method upper-cases the names and merges SRV0002 with srv0002, leaving two
        // entries.
        Assert.Equal(new[] { "WEB01", "SRV0002" }, site.Proxy().getHostNamesForCollectionID("MEM00001", out error));
        // "Racks" is first resolved to MEM00001, so the result matches the lookup by ID.
        Assert.Equal(all, SCCMProxy.getHostNamesFromCollName("members", string.Empty, null, "Racks", out error));
        Assert.Equal(all, SCCMProxy.getHostNamesFromCollName(site.Connect(), "Racks", out error));
        // IsClient true gives "Yes" and false gives "No"; the two case variants stay separate
        // keys.
        Assert.Equal(new Dictionary<string, string> { { "web01", "Yes" }, { "SRV0002", "No" }, { "srv0002", "No" } },
            site.Proxy().GetTorritixSystemsForCollectionID("MEM00001", out error));
    }

    [Fact]
    public void DeletesServersWithTheirIdracs()
    {
        var site = Inventory("delete-server");
        var proxy = site.Proxy();
        // An unknown ID gives the message as the return value; an empty string means success.
        Assert.Equal("Unable to find system from ResourceID in SMS_R_System", proxy.DeleteServer("999"));
        // Deleting 101 also removes SRV0001, found through the GUID, and deleting 102 removes
        // SRV0002, found by name, which leaves both classes empty.
        Assert.Equal(string.Empty, proxy.DeleteServer("101"));
        Assert.Equal(string.Empty, proxy.DeleteServer("102"));
        Assert.Empty(site.All("SMS_R_System"));
        Assert.Empty(site.All("SMS_R_iDRAC"));
        // Checked after the deletions, so the empty ID is refused before any lookup.
        Assert.Equal("Resource ID param is NULL or Empty", proxy.DeleteServer(string.Empty));
    }
}

using System.IO;
using System.Security.Principal;
using sccmutilities;
using Xunit;

public class CollectionTests
{
    /// <summary>
    /// Collection names the tested methods create or look up by exact text, so each must match what
    /// the proxy writes.
    /// </summary>
    const string Parent = "All Torritix LC Controllers";
    const string OSUnknown = "Torritix Servers deployed without any OS Collection";
    const string OSDeployed = "Torritix Servers Deployed with OS Collection";
    const string Imported = "Torritix Servers Deployed with PEDA Image";
    const string UnmanagedOSUnknown = "Collection name for unmanaged , Unknown OS servers";
    const string UnmanagedOSDeployed = "Collection name for unmanaged Deployed servers";
    /// <summary>
    /// Shared head of every licensed rule; it ends in "WHERE ", so each expected query is this text
    /// followed directly by its conditions.
    /// </summary>
    const string Join = "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE ";

    static WindowsPrincipal Me
    {
        // A new principal for the identity running the tests is built on every read; the
        // collection-building calls take it as an argument.
        get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()); }
    }

    /// <summary>A site that already has the product's parent collection.</summary>
    static Site WithParent(string server, string code)
    {
        var site = new Site(server, code);
        string error;
        // Gives the site the parent collection, limited to SMS00001, with the parent rule; the
        // error output is ignored, and later tests expect new collections to be limited to this
        // collection's ID.
        SCCMProxy.CreateDynamicCollectionForSCCM2012(site.Connect(), "SMS00001", Parent, "parent", true, "SELECT * FROM SMS_R_iDRAC", "11G_Parent_Rule", true, out error);
        return site;
    }

    [Fact]
    public void CreatesCollections()
    {
        var site = new Site("coll-make", "CMK");
        var connection = site.Connect();
        string error;
        // The first collection made on site CMK gets ID CMK00001, the site code followed by a
        // five-digit number, as asserted below.
        Assert.True(SCCMProxy.CreateDynamicCollectionForSCCM2012(connection, "SMS00001", "Limited", "limited", true, "SELECT * FROM SMS_R_System WHERE Client = 1", "Clients", true, out error));
        // With no limiting collection given, this collection is placed under COLLROOT, as the
        // `Parent` check shows.
        Assert.True(SCCMProxy.CreateDynamicCollection(connection, "Top", "top", true, "SELECT * FROM SMS_R_iDRAC", "Idracs", true, out error));
        // Seeded directly with CurrentStatus 1 so a subcollection can be hung under a known ID.
        site.Add("SMS_Collection", "CollectionID", "CMK00100", "Name", "Racks", "CurrentStatus", 1);
        Assert.True(SCCMProxy.CreateSubCollection(connection, "CMK00100", "Sub", "sub", true, "SELECT * FROM SMS_R_iDRAC WHERE Licensed = 'Yes'", "Licensed", true, out error));

        var limited = site.Find("SMS_Collection", "Name", "Limited");
        // A newly created collection keeps its comment and limiting ID and starts with
        // CurrentStatus 5, which `GetCollectionStatus` reports as AwaitingRefresh.
        Assert.Equal(new object[] { "CMK00001", "limited", "SMS00001", 5 },
            new[] { limited["CollectionID"], limited["Comment"], limited["LimitToCollectionID"], limited["CurrentStatus"] });
        Assert.Equal(new[] { "Clients: SELECT * FROM SMS_R_System WHERE Client = 1" }, site.Rules("Limited"));
        Assert.Equal(new[] { "Idracs: SELECT * FROM SMS_R_iDRAC" }, site.Rules("Top"));
        Assert.Equal("COLLROOT", site.Parent("Top"));
        Assert.Equal("CMK00100", site.Parent("Sub"));
        Assert.Equal(new[] { "Licensed: SELECT * FROM SMS_R_iDRAC WHERE Licensed = 'Yes'" }, site.Rules("Sub"));
        // CMK00100 was seeded with status 1, which reads as Ready in the status test, yet here it
        // reads AwaitingRefresh, so adding the subcollection changed its parent's status.
        Assert.Equal(CollectionStatus.AwaitingRefresh, SCCMProxy.GetCollectionStatus(connection, "CMK00100"));

        // The collection is saved before its rule, so a rule that does not parse leaves it empty.
        Assert.False(SCCMProxy.CreateDynamicCollection(connection, "Broken", "broken", true, "SELECT FROM", "Bad", true, out error));
        // The failure comes back as this exact message in the out parameter, alongside the false
        // return.
        Assert.Equal("Validation of query failed", error);
        Assert.Empty(site.Rules("Broken"));
    }

    [Fact]
    public void FindsCollections()
    {
        var site = new Site("coll-find", "FND");
        site.Add("SMS_Collection", "CollectionID", "FND00001", "Name", "Alpha");
        // The name holds a single quote and a backslash, both special in WQL string literals, so
        // the lookups below only pass if the name is matched exactly.
        site.Add("SMS_Collection", "CollectionID", "FND00002", "Name", @"O'Brien\Lab");
        var connection = site.Connect();
        string error;

        Assert.Equal("FND00002", SCCMProxy.getCollectionID(connection, @"O'Brien\Lab"));
        Assert.True(SCCMProxy.doesCollectionExist(connection, @"O'Brien\Lab"));
        // Names come back in the order the records were added.
        Assert.Equal(new[] { "Alpha", @"O'Brien\Lab" }, SCCMProxy.getCollectionNames(connection, out error));
        // Server-name form of the call; an empty user name and a null password still reach the
        // site.
        Assert.Equal(new[] { "Alpha", @"O'Brien\Lab" }, SCCMProxy.getCollectionNames("coll-find", string.Empty, null, out error));
        Assert.Equal("Alpha", SCCMProxy.getCollectionNameFromID(connection, "FND00001", out error));
        Assert.Equal(@"O'Brien\Lab", site.Proxy().getCollectionNameFromID("FND00002", out error));
        Assert.Equal("FND00001", SCCMProxy.getCollectionIDFromCollName("coll-find", string.Empty, null, "Alpha", out error));

        // `IsValidCollection` accepts a name only when no collection already uses it: the empty
        // name and the unused "Beta" pass, while the existing "Alpha" fails.
        Assert.True(SCCMProxy.IsValidCollection("coll-find", string.Empty));
        Assert.False(SCCMProxy.IsValidCollection("coll-find", "Alpha"));
        Assert.True(SCCMProxy.IsValidCollection("coll-find", "Beta"));
    }

    [Fact]
    public void ReportsStatusAndDeletesCollections()
    {
        var site = new Site("coll-status", "STA");
        site.Add("SMS_Collection", "CollectionID", "STA00001", "Name", "One", "CurrentStatus", 1);
        site.Add("SMS_Collection", "CollectionID", "STA00002", "Name", "Two", "CurrentStatus", 5);
        var connection = site.Connect();
        string error;

        // CurrentStatus 1 maps to Ready, 5 to AwaitingRefresh, and an unknown ID to None.
        Assert.Equal(CollectionStatus.Ready, site.Proxy().GetCollectionStatus("STA00001"));
        Assert.Equal(CollectionStatus.AwaitingRefresh, SCCMProxy.GetCollectionStatus(connection, "STA00002"));
        Assert.Equal(CollectionStatus.None, SCCMProxy.GetCollectionStatus(connection, "STA09999"));

        // A successful delete leaves the error as an empty string rather than null.
        SCCMProxy.deleteCollection(connection, "STA00001", out error);
        Assert.Equal(string.Empty, error);
        SCCMProxy.deleteCollection("coll-status", string.Empty, null, "STA00002", out error);
        Assert.Empty(site.All("SMS_Collection"));
        // Deleting an ID the site lacks reports through the error text only; the call returns
        // nothing to check.
        SCCMProxy.deleteCollection(connection, "STA09999", out error);
        Assert.StartsWith("Failed to delete collection", error);
    }

    [Fact]
    public void BuildsTheProductsCollectionTree()
    {
        var site = new Site("tree", "TRE");
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0001");
        var connection = site.Connect();

        // The parent is made once an iDRAC is known, then the licensed subcollections.
        SCCMProxy.createTorritixCollections(connection, Me, true);
        Assert.Equal("SMS00001", site.Find("SMS_Collection", "Name", Parent)["LimitToCollectionID"]);
        // The parent rule is the join alone, with no WHERE clause and a single space after ON.
        Assert.Equal(new[] { "11G_Parent_Rule: Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME)" },
            site.Rules(Parent));
        // The two licensed rules differ only in the Client value, 0 for this collection and 1 for
        // the next, and both require Licensed = "Yes".
        Assert.Equal(new[] { "11G_No_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSUnknown));
        Assert.Equal(new[] { "11G_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSDeployed));
        Assert.Equal("Device collection of all Torritix servers deployed with a DLCI agent but without an OS.", site.Find("SMS_Collection", "Name", OSUnknown)["Comment"]);

        // Unlicensed, under the existing parent: the unmanaged subcollections, whose rules are not queries.
        SCCMProxy.createTorritixCollections(connection, Me, false);
        string parentId = SCCMProxy.getCollectionID(connection, Parent);
        Assert.Equal(parentId, site.Find("SMS_Collection", "Name", UnmanagedOSUnknown)["LimitToCollectionID"]);
        Assert.Equal(parentId, site.Find("SMS_Collection", "Name", UnmanagedOSDeployed)["LimitToCollectionID"]);
        // The unmanaged subcollections are limited to the parent but carry no query rule.
        Assert.Empty(site.Rules(UnmanagedOSDeployed));
    }

    [Fact]
    public void CreatesTheImportCollection()
    {
        var site = WithParent("coll-import", "CIM");
        // The name argument becomes the collection's name, and the collection is limited to the
        // parent from `WithParent`.
        SCCMProxy.createCollectionsForImportTorritixServers(site.Connect(), Me, "Rack 7", true);
        var collection = site.Find("SMS_Collection", "Name", "Rack 7");
        Assert.Equal(SCCMProxy.getCollectionID(site.Connect(), Parent), collection["LimitToCollectionID"]);
        Assert.Equal("Device collection of all Torritix servers imported through the import server Profile from Tasks node", collection["Comment"]);
        // The import rule selects controllers whose ProvisioningMethod is "Imported" and that are
        // licensed.
        Assert.Equal(new[] { "11G_Torritix_Import_Servers: " + Join + "SMS_R_iDRAC.ProvisioningMethod= \"Imported\" AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules("Rack 7"));
    }

    [Fact]
    public void CreatesTheLicenseUtilityCollections()
    {
        var site = WithParent("coll-license", "CLU");
        // Only the server name is passed; the call builds the three licensed collections with the
        // same rules the tree build uses.
        SCCMProxy.CreateCollectionForAcquireLicenseUtility("coll-license");
        Assert.Equal(new[] { "11G_Torritix_Import_Servers: " + Join + "SMS_R_iDRAC.ProvisioningMethod= \"Imported\" AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(Imported));
        Assert.Equal(new[] { "11G_No_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSUnknown));
        Assert.Equal(new[] { "11G_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSDeployed));
    }

    [Fact]
    public void CreatesANonWindowsCollection()
    {
        var site = WithParent("coll-nonwin", "CNW");
        string error;
        // Arguments run: collection name, server, user, password, error output, then the OS name
        // the rule matches on.
        Assert.True(SCCMProxy.CreateNonWinCollection("ESXi hosts", "coll-nonwin", string.Empty, null, out error, "VMware ESXi"));
        // The OS name with its spaces removed forms the middle of the rule name, and the whole
        // name is matched on OSName with LIKE '%…%'.
        Assert.Equal(new[] { "DLCI_VMwareESXi_OS_Rule: " + Join + "SMS_R_iDRAC.Licensed= \"Yes\" AND SMS_R_iDRAC.OSName like '%VMware ESXi%'" }, site.Rules("ESXi hosts"));
        var collection = site.Find("SMS_Collection", "Name", "ESXi hosts");
        Assert.Equal(SCCMProxy.getCollectionID(site.Connect(), Parent), collection["LimitToCollectionID"]);
        Assert.Equal("Device collection of all ESXi host deployed through server setup ", collection["Comment"]);
    }

    [Fact]
    public void ReplacesTheLicensedRules()
    {
        // `UpdateCollectionMembershipRuleForLicensing` takes no server, so the site is created on
        // this machine.
        var site = Site.Local("LIR");
        string inbox = site.Inbox();
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0001", "MACAddresses", new[] { "00:AA:00:00:00:01" }, "Licensed", "Yes");
        var connection = site.Connect();
        string error;
        // The parent must exist first so the unmanaged collections made by the update can be
        // limited to it.
        SCCMProxy.CreateDynamicCollectionForSCCM2012(connection, "SMS00001", Parent, "parent", true, "SELECT * FROM SMS_R_iDRAC", "11G_Parent_Rule", true, out error);
        string[,] rules = { { OSUnknown, "11G_No_OS_Rule" }, { OSDeployed, "11G_OS_Rule" }, { Imported, "11G_Torritix_Import_Servers" } };
        for (int i = 0; i < 3; i++)
        {
            // Each licensed collection starts with a placeholder query under its final rule name,
            // so the assertions below can only pass if the query was replaced.
            SCCMProxy.CreateDynamicCollectionForSCCM2012(connection, "SMS00001", rules[i, 0], rules[i, 0], true, "SELECT * FROM SMS_R_System", rules[i, 1], true, out error);
        }

        // An empty string is returned on success.
        Assert.Equal(string.Empty, SCCMProxy.UpdateCollectionMembershipRuleForLicensing());

        // Every iDRAC is told it is unlicensed, the old rule of each licensed collection gives way to
        // the new one, and the unmanaged collections are made.
        Assert.Contains("Licensed|ADDPROP_NONE|64|No", File.ReadAllText(Path.Combine(inbox, "Idrac-SRV0001.ddr")));
        Assert.Equal(new[] { "11G_No_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSUnknown));
        Assert.Equal(new[] { "11G_OS_Rule: " + Join + "SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(OSDeployed));
        Assert.Equal(new[] { "11G_Torritix_Import_Servers: " + Join + "SMS_R_iDRAC.ProvisioningMethod= \"Imported\" AND SMS_R_iDRAC.Licensed= \"Yes\"" }, site.Rules(Imported));
        // The unmanaged collections made by the update hang under the existing parent.
        string parentId = SCCMProxy.getCollectionID(connection, Parent);
        Assert.Equal(parentId, site.Parent(UnmanagedOSUnknown));
        Assert.Equal(parentId, site.Parent(UnmanagedOSDeployed));
    }
}

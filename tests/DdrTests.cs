/*
 * Tests writing discovery data record (DDR) files into a site's inbox for controller and system
 * updates. The constructor seeds one controller record and one system record for SRV0001 that
 * share an SMBIOS GUID but have different MAC addresses, so each test can tell from the file which
 * record's data was used. `Ddr` asserts that the writing call reported success and then reads the
 * named file. An unknown server writes no file, and a site without an inbox falls back to the
 * installation directory held in the registry.
 */
using System;
using System.IO;
using Microsoft.Win32;
using sccmutilities;
using Xunit;

public class DdrTests
{
    /// <summary>
    /// SMBIOS GUID shared by both seeded records.
    /// </summary>
    const string Guid = "4C4C4544-0031-3010-8052-B2C04F313233";
    // Each test gets its own site, with its own inbox.
    readonly Site site = new Site("ddr-" + System.Guid.NewGuid().ToString("N"), "DDR");
    /// <summary>
    /// Directory where this test's site expects DDR files to be written.
    /// </summary>
    readonly string inbox;

    public DdrTests()
    {
        inbox = site.Inbox();
        site.Add("SMS_R_iDRAC", "NetbiosName", "SRV0001", "ServiceTag", "SVC0001", "NodeID", "N1", "SMBIOSGUID", Guid, "IPAddresses", "127.0.0.5",
            "MACAddresses", new[] { "00:AA:00:00:00:01" }, "ResourceNames", new[] { "Torritix iDRAC" }, "Model", "R740", "DriverPackVersion", "1.2");
        // The system record's two MACs differ from the controller's one MAC, so each file shows
        // whose addresses it carries.
        site.Add("SMS_R_System", "ResourceID", 101, "NetbiosName", "SRV0001", "SMBIOSGUID", Guid, "MACAddresses", new[] { "00:11:00:00:00:01", "00:11:00:00:00:02" });
    }

    /// <summary>The DDR file a job wrote into the inbox.</summary>
    string Ddr(bool written, string fileName)
    {
        // The returned flag is checked first, so a false return fails the test before the file
        // read does.
        Assert.True(written);
        return File.ReadAllText(Path.Combine(inbox, fileName));
    }

    [Fact]
    public void UpdatesTheIdracAddress()
    {
        // The whole file is compared, so both line order and the trailing newline (from the final
        // empty element) matter; the header line ends with the site code passed in.
        string ddr = Ddr(SCCMProxy.UpdateiDRACIP(site.Server, "127.0.0.9", "SRV0001", "DDR"), "Idrac-SRV0001.ddr");
        Assert.Equal(string.Join(Environment.NewLine, "iDRAC|CustomAgent|DDR", "Netbios Name|ADDPROP_NAME|64|SRV0001",
            "MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:AA:00:00:00:01", "IP Addresses|ADDPROP_NONE|64|127.0.0.9",
            "SMBIOS GUID|ADDPROP_NONE|64|" + Guid, string.Empty), ddr);
    }

    [Fact]
    public void UpdatesTheIdracOSName()
    {
        string ddr = Ddr(SCCMProxy.UpdateiDRACOSName(site.Server, "VMware ESXi 7", "SRV0001", "DDR"), "Idrac-SRV0001.ddr");
        // Here the name line is ADDPROP_KEY, while the address update above writes it as
        // ADDPROP_NAME.
        Assert.Contains("Netbios Name|ADDPROP_KEY|64|SRV0001", ddr);
        Assert.Contains("OSName|ADDPROP_NONE|64|VMware ESXi 7", ddr);
    }

    [Fact]
    public void UpdatesAPropertyOfTheIdrac()
    {
        string ddr = Ddr(SCCMProxy.UpdatePropertyOfiDRAC(site.Server, "Licensed", "Yes", "SRV0001", "DDR"), "Idrac-SRV0001.ddr");
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:AA:00:00:00:01", ddr);
        Assert.Contains("Licensed|ADDPROP_NONE|64|Yes", ddr);
    }

    [Fact]
    public void UpdatesTheServerAddresses()
    {
        // System updates write `<name>.ddr` without the Idrac- prefix, and all addresses go on one
        // pipe-separated line.
        string ddr = Ddr(SCCMProxy.UpdateServerIP(site.Server, new[] { "10.0.0.1", "10.0.0.2" }, "SRV0001", "DDR"), "SRV0001.ddr");
        Assert.Contains("System|CustomAgent|DDR", ddr);
        Assert.Contains("Netbios Name|ADDPROP_KEY|64|SRV0001", ddr);
        Assert.Contains("IP Addresses|ADDPROP_ARRAY|64|10.0.0.1|10.0.0.2", ddr);
    }

    [Fact]
    public void RewritesTheIdracRecordWithANewAddress()
    {
        // This rewrite names the file after the service tag rather than the NetBIOS name and marks
        // the record as Imported.
        string ddr = Ddr(site.Proxy().UpdateIPAddressUsingDDR("SRV0001", "127.0.0.10"), "Idrac-SVC0001.ddr");
        Assert.Contains("ProvisioningMethod|ADDPROP_NAME|64|Imported", ddr);
        Assert.Contains("Service Tag|ADDPROP_NONE|64|SVC0001", ddr);
        Assert.Contains("IP Addresses|ADDPROP_NONE|64|127.0.0.10", ddr);
        Assert.Contains("Model|ADDPROP_NONE|64|R740", ddr);
        Assert.Contains("Driver Pack Version|ADDPROP_NONE|64|1.2", ddr);
    }

    [Fact]
    public void GivesANewServerItsIdracAddress()
    {
        string ddr = Ddr(site.Proxy().UpdateIPAddressForNewDiscoveredServerUsingDDR("SRV0001", "127.0.0.11"), "Idrac-SRV0001.ddr");
        Assert.Contains("IP Addresses|ADDPROP_NONE|64|127.0.0.11", ddr);
        Assert.Contains("SMBIOS GUID|ADDPROP_NONE|64|" + Guid, ddr);
        // The MACs come from the system record (00:11…), not from the controller record.
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:11:00:00:00:01|00:11:00:00:00:02", ddr);
    }

    [Fact]
    public void GivesANewServerItsIdracAddressBySmbiosGuid()
    {
        string ddr = Ddr(site.Proxy().UpdateIPAddressDDRForNewServerUsingSmbiosGUID("SRV0001", "127.0.0.12"), "Idrac-SRV0001.ddr");
        Assert.Contains("IP Addresses|ADDPROP_NONE|64|127.0.0.12", ddr);
        Assert.Contains("SMBIOS GUID|ADDPROP_NONE|64|" + Guid, ddr);
        // The GUID-based variant leaves MAC addresses out entirely.
        Assert.DoesNotContain("MAC Addresses", ddr);
    }

    [Fact]
    public void GivesANewServerItsIdracAddressByMacAddress()
    {
        string ddr = Ddr(site.Proxy().UpdateIPAddressDDRForNewServerUsingMacAddress("SRV0001", "127.0.0.13"), "Idrac-SRV0001.ddr");
        Assert.Contains("IP Addresses|ADDPROP_NONE|64|127.0.0.13", ddr);
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|00:11:00:00:00:01|00:11:00:00:00:02", ddr);
        // The MAC-based variant leaves the SMBIOS GUID out.
        Assert.DoesNotContain("SMBIOS GUID", ddr);
    }

    [Fact]
    public void WritesThePlaceholderIdrac()
    {
        // The placeholder record is written to Idrac-DLCI.ddr with ##DLCI## as both name and MAC.
        site.Proxy().CreateNewDummyiDRACDDR();
        string ddr = File.ReadAllText(Path.Combine(inbox, "Idrac-DLCI.ddr"));
        Assert.Contains("Netbios Name|ADDPROP_NAME|64|##DLCI##", ddr);
        Assert.Contains("MAC Addresses|ADDPROP_KEY, ADDPROP_ARRAY|64|##DLCI##", ddr);
        Assert.Contains("ResourceType|ADDPROP_NAME|int|6", ddr);
    }

    [Fact]
    public void WritesNothingForAServerTheSiteDoesNotKnow()
    {
        Assert.False(SCCMProxy.UpdateiDRACIP(site.Server, "127.0.0.9", "SRV0404", "DDR"));
        Assert.False(SCCMProxy.UpdateServerIP(site.Server, new[] { "10.0.0.1" }, "SRV0404", "DDR"));
        Assert.False(site.Proxy().UpdateIPAddressUsingDDR("SRV0404", "127.0.0.9"));
        // Failing calls leave the inbox empty, so none writes a partial file.
        Assert.Empty(Directory.GetFiles(inbox));
    }

    [Fact]
    public void FallsBackToTheSitesInstallationDirectory()
    {
        var other = new Site("ddr-registry", "DDQ");
        other.Add("SMS_R_iDRAC", "NetbiosName", "SRV0002", "SMBIOSGUID", Guid, "MACAddresses", new[] { "00:AA:00:00:00:02" });
        string install = Path.Combine(Path.GetTempPath(), "sms-" + System.Guid.NewGuid().ToString("N"));
        // The DDR goes to inboxes\auth\ddm.box under the directory that the registry names.
        Directory.CreateDirectory(Path.Combine(install, "inboxes", "auth", "ddm.box"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\SMS\Identification"))
        {
            key.SetValue("Installation Directory", install);
        }
        try
        {
            Assert.True(SCCMProxy.UpdateiDRACIP("ddr-registry", "127.0.0.9", "SRV0002", "DDQ"));
            Assert.Contains("IP Addresses|ADDPROP_NONE|64|127.0.0.9", File.ReadAllText(Path.Combine(install, "inboxes", "auth", "ddm.box", "Idrac-SRV0002.ddr")));
        }
        finally
        {
            // Removes the whole SMS key that the test created, so later tests see no installation
            // directory.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\SMS");
        }
    }
}

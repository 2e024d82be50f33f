// A caller of the library: it makes a stand-in site server on this machine, puts in two servers
// with their iDRAC records and a collection with its members, then runs a few jobs and prints what
// they give.
using System;
using System.IO;
using System.Management;
using DLC.ConfigUtility.Common;
using sccmutilities;

class Program
{
    static void Main()
    {
        // Namespace path of site EXM on this machine; each Put below appends a colon and a class
        // name to it.
        string site = @"\\localhost\root\sms\site_EXM";
        Put(@"\\localhost\root\sms:SMS_ProviderLocation", "SiteCode", "EXM", "Machine", Environment.MachineName, "ProviderForLocalSite", true);
        Put(site + ":SMS_Collection", "CollectionID", "EXM00100", "Name", "Web servers");
        // Each array holds a NetBIOS name, an address and an index. The index is added to 16777216
        // for the ResourceID and is the last digit of both MAC addresses and of the GUID, so
        // WEB0002 gets 16777218 and MAC 00:11:22:33:44:02.
        foreach (string[] server in new[] { new[] { "WEB0001", "127.0.0.11", "1" }, new[] { "WEB0002", "127.0.0.12", "2" } })
        {
            Put(site + ":SMS_R_System", "ResourceID", 16777216 + int.Parse(server[2]), "NetbiosName", server[0], "MACAddresses", new[] { "00:11:22:33:44:0" + server[2] });
            Put(site + ":SMS_R_iDRAC", "NetbiosName", server[0], "IPAddresses", server[1], "MACAddresses", new[] { "00:AA:BB:CC:DD:0" + server[2] },
                "SMBIOSGUID", "4C4C4544-0000-0000-0000-00000000000" + server[2]);
            // Links each server by name to collection EXM00100; the membership query below asks
            // for it by the collection name "Web servers".
            Put(site + ":SMS_FullCollectionMembership", "CollectionID", "EXM00100", "Name", server[0]);
        }
        string inbox = Path.Combine(Path.GetTempPath(), "sccmutilities-example-inbox");
        // CreateDirectory does nothing when the folder already exists, so the example can run
        // again.
        Directory.CreateDirectory(inbox);

        string error;
        var proxy = new SCCMProxy();
        // Empty host and user and a null password; the error text from each call is not printed.
        var connection = SCCMProxy.Connect(string.Empty, string.Empty, null, out error);
        Console.WriteLine("Connected to site: " + SCCMProxy.getSmsSiteCode(connection));
        Console.WriteLine("Collections: " + string.Join(", ", SCCMProxy.getCollectionNames(connection, out error)));
        Console.WriteLine("Members of Web servers: " + string.Join(", ", SCCMProxy.getHostNamesFromCollName(connection, "Web servers", out error)));
        Console.WriteLine("iDRAC of WEB0002: " + SCCMProxy.getIdracIPAddress(connection, "WEB0002", out error));

        proxy.CreateWsManCredentialInfo("idracadmin", SecureStringHelper.GetSecureString("S3cret!".ToCharArray()), out error);
        string user;
        System.Security.SecureString password;
        proxy.getWSManCredentials(out user, out password);
        Console.WriteLine("WS-Man account: " + user + " / " + new string(password.ConvertToUnsecureString()));

        // Stores the inbox as the DDR path in the settings instance, and the .ddr file is read
        // from that folder afterwards.
        proxy.CreateOobConfigObjectInfo("isos", @"\\files\isos", false, inbox, out error);
        bool written = SCCMProxy.UpdateiDRACIP(string.Empty, "127.0.0.21", "WEB0001", SCCMProxy.getSmsSiteCode(connection));
        Console.WriteLine("DDR for the new iDRAC address written: " + written);
        Console.WriteLine(File.ReadAllText(Path.Combine(inbox, "Idrac-WEB0001.ddr")));

        var shares = new FTPDownloadShareInformation(connection);
        shares.persist("127.0.0.30", "firmware", "example", "ftpuser");
        // fetch is given the same "example" value that persist was given.
        foreach (FTPDownloadShareInformation share in shares.fetch("example"))
        {
            Console.WriteLine("Firmware share: " + share.Path + " for " + share.USER);
        }
    }

    /// <summary>
    /// Takes alternating property names and values. An odd count throws IndexOutOfRangeException on
    /// the last pair, and a name that is not a string throws on the cast.
    /// </summary>
    static void Put(string classPath, params object[] namesAndValues)
    {
        ManagementObject instance = new ManagementClass(classPath).CreateInstance();
        for (int i = 0; i < namesAndValues.Length; i += 2)
        {
            instance[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }
        instance.Put();
    }
}

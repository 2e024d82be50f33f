using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using DLC.ConfigUtility.Common;
using Microsoft.Win32;
using sccmutilities;
using Xunit;

public class CredentialTests
{
    static string Plain(SecureString value)
    {
        // Test helper only: it gives the secure string's contents as an ordinary string for
        // assertions.
        return new string(value.ConvertToUnsecureString());
    }

#pragma warning disable 618
    [Fact]
    public void StoresAndReadsTheWsManAccount()
    {
        var site = new Site("credentials", "CRD");
        var proxy = site.Proxy();
        string error, user, userName, pin;
        SecureString password;
        bool skipCA, skipCN;

        // An empty user name or a null password is refused with the same message, and no
        // credential record is written.
        proxy.CreateWsManCredentialInfo(string.Empty, Site.Secure("Pa55"), out error);
        Assert.Equal("Either username or password is NULL", error);
        proxy.CreateWsManCredentialInfo("idrac", null, out error);
        Assert.Equal("Either username or password is NULL", error);
        Assert.Empty(site.All("SMS_Torritix_Credentials"));

        // The two flags are stored as given, skipCA true and skipCN false, and are read back in
        // that order.
        proxy.CreateWsManCredentialInfo("idrac", Site.Secure("Pa55"), true, false, out error);
        Assert.Equal(string.Empty, error);
        // The stored Password field differs from the plain text, yet the reads below return
        // "Pa55", so the proxy transforms it on write and reverses it on read.
        Assert.NotEqual("Pa55", site.All("SMS_Torritix_Credentials").Single()["Password"]);

        // Each getter returns an empty string on success.
        Assert.Equal(string.Empty, proxy.getWSManCredentials(out user, out password, out skipCA, out skipCN));
        Assert.Equal(new object[] { "idrac", "Pa55", true, false }, new object[] { user, Plain(password), skipCA, skipCN });
        Assert.Equal(string.Empty, proxy.getWSManCredentials(out user, out password));
        Assert.Equal("Pa55", Plain(password));
        SCCMProxy.getWSManCredentialInfo(site.Connect(), out user, out password, out error);
        Assert.Equal("Pa55", Plain(password));
        SCCMProxy.getWSManCredentialInfo("credentials", string.Empty, null, out user, out password, out skipCA, out skipCN, out error);
        Assert.Equal(new object[] { "idrac", "Pa55", true, false }, new object[] { user, Plain(password), skipCA, skipCN });
        proxy.getWSManCredentialInfo(out user, out password, out error);
        Assert.Equal("Pa55", Plain(password));

        // With null server, user and password it still returns the fixed temporary name and PIN
        // constants.
        SCCMProxy.getTempCredentialInfo(null, null, null, out userName, out pin, out error);
        Assert.Equal(new[] { SCCMProxy.iDracTempUName, SCCMProxy.iDracTempUPas }, new[] { userName, pin });
    }

    [Fact]
    public void ChangesTheWsManAccount()
    {
        var site = new Site("credentials-set", "CRS");
        var proxy = site.Proxy();
        string error, user;
        SecureString password;
        bool skipCA, skipCN;
        proxy.CreateWsManCredentialInfo("idrac", Site.Secure("Pa55"), out error);

        // This overload replaces user, password and both flags together.
        proxy.setWSManCredentialInfo("admin", Site.Secure("N3w"), true, true, out error);
        proxy.getWSManCredentials(out user, out password, out skipCA, out skipCN);
        Assert.Equal(new object[] { "admin", "N3w", true, true }, new object[] { user, Plain(password), skipCA, skipCN });
        // The flags-only overload keeps the stored user and password.
        proxy.setWSManCredentialInfo(false, true, out error);
        proxy.getWSManCredentials(out user, out password, out skipCA, out skipCN);
        Assert.Equal(new object[] { "admin", "N3w", false, true }, new object[] { user, Plain(password), skipCA, skipCN });
        // Setting only user and password also resets both flags, since skipCN reads back false
        // afterwards.
        proxy.setWSManCredentialInfo("root", Site.Secure("Other"), out error);
        proxy.getWSManCredentials(out user, out password, out skipCA, out skipCN);
        Assert.Equal(new object[] { "root", "Other", false, false }, new object[] { user, Plain(password), skipCA, skipCN });
        proxy.setWSManCredentialInfo(string.Empty, Site.Secure("x"), out error);
        Assert.Equal("Either username or password is NULL", error);
    }
#pragma warning restore 618

    [Fact]
    public void StoresTheLicensingAccount()
    {
        var site = new Site("licensing", "LIC");
        // With the first argument true the PIN is stored encrypted under the site code, and with
        // false it is stored as given; every other value is passed as a string.
        Assert.True(SCCMProxy.CreateWSManLicensingCredentials(true, "licensing", "LIC", "lsuser", "pin1", "true", "443", "8543", "false", @"\\ls"));
        Assert.True(SCCMProxy.CreateWSManLicensingCredentials(false, "licensing", "LIC", "lsuser", "pin2", "true", "443", "8543", "false", @"\\ls"));
        var records = site.All("Torritix_LicenseCredentials");
        // Decrypting with the site code "LIC" restores "pin1", which confirms the key used.
        Assert.Equal("pin1", Plain(Site.Secure((string)records[0]["Password"]).GetSecureStringDecrypted("LIC")));
        Assert.Equal(new object[] { "pin2", "lsuser", @"\\ls", "8543", 1 },
            new[] { records[1]["Password"], records[1]["UserName"], records[1]["LicenseServerLocation"], records[1]["WebConsolePort"], records[1]["ResourceID"] });
        // A server with no site gives false instead of throwing.
        Assert.False(SCCMProxy.CreateWSManLicensingCredentials(true, "no-site", "LIC", "lsuser", "pin1", "true", "443", "8543", "false", @"\\ls"));
    }

    [Fact]
    public void ConnectsThroughTheSettingsInTheRegistry()
    {
        var site = new Site("registry-site", "REG");
        var local = Site.Local("RGL");
        string error;
        // `SiteServerHostName` here is what an empty or default server name resolves to in the
        // next calls.
        RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryRef.KeyPath);
        key.SetValue("SiteServerHostName", "registry-site");
        key.SetValue("CIUserID", @"CORP\sccm");
        try
        {
            Assert.Equal("REG", new SCCMProxy().getSmsSiteCode());
            Assert.Equal("REG", SCCMProxy.getSmsSiteCode(SCCMProxy.Connect(string.Empty, string.Empty, null, out error)));

            // On a remote site server the records go to the site server named in the code.
            key.SetValue("SmsSetupType", "remote_distributed");
            // Both static site-server fields must be set so the share records land on that server
            // in remote mode.
            ShareInformation.siteServerName = BackUpShareManagement.siteServerName = "registry-site";
            Assert.True(new FTPDownloadShareInformation().persist("127.0.0.30", "firmware", "remote", "ftpuser"));
            Assert.True(new BackUpShareManagement().persist("127.0.0.60", "exports", "remote", "/exports", "first"));
            Assert.Single(site.All("SMS_Torritix_DLCI_FTPDownload_Share_Information"));
            Assert.Single(site.All("SMS_Torritix_ImportExportServerProfile_BackupFile_Information"));

            // With setup type 0 the share record is written to the local site, and its
            // LaunchContext shows which call wrote it.
            key.SetValue("SmsSetupType", 0);
            Assert.True(new FTPDownloadShareInformation().persist("127.0.0.30", "firmware", "local", "ftpuser"));
            Assert.Equal("local", local.All("SMS_Torritix_DLCI_FTPDownload_Share_Information").Single()["LaunchContext"]);
        }
        finally
        {
            key.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(RegistryRef.KeyPath);
            // Static fields and the registry key outlive the test, so both are reset even on
            // failure.
            ShareInformation.siteServerName = BackUpShareManagement.siteServerName = null;
        }
    }

    [Fact]
    public void ChecksServiceTagsAndKeys()
    {
        // Five- and seven-character alphanumeric tags pass in either case, while six or nine
        // characters, a hyphen, or null fail.
        Assert.True(Utils.IsValidServiceTag("ABC12"));
        Assert.True(Utils.IsValidServiceTag("abc1234"));
        Assert.False(Utils.IsValidServiceTag("ABC123"));
        Assert.False(Utils.IsValidServiceTag("ABCD12345"));
        Assert.False(Utils.IsValidServiceTag("AB-12"));
        Assert.False(Utils.IsValidServiceTag(null));

        string encrypted = Site.Secure("Pa55").GetSecureStringEncrypted("AAA");
        // `Utils.Encrypt` produces text of the same length as the extension method with the same
        // key.
        Assert.Equal(encrypted.Length, Utils.Encrypt("Pa55", "AAA").Length);
        Assert.Equal("Pa55", Plain(Site.Secure(encrypted).GetSecureStringDecrypted("AAA")));
        // Decrypting with a different key throws rather than returning wrong text.
        Assert.Throws<CryptographicException>(() => Site.Secure(encrypted).GetSecureStringDecrypted("BBB"));
    }
}

/*
 * Checks how the proxy connects to a site server, what it reads back from a connection, and how
 * its instance forms and singleton behave. A failed connect returns null and names the server in
 * the error. On this machine, supplied user credentials still lead to a plain connection, and the
 * site code can also be read from the registry.
 */
using System;
using sccmutilities;
using Xunit;

public class ConnectionTests
{
    [Fact]
    public void ConnectsToASiteServerOnly()
    {
        new Site("conn-site", "CON");
        string error;
        var connection = SCCMProxy.Connect("conn-site", string.Empty, null, out error);
        Assert.Equal("CON", SCCMProxy.getSmsSiteCode(connection));
        Assert.Equal("conn-site", SCCMProxy.GetSiteServerName(connection));
        Assert.NotNull(SCCMProxy.Connect("conn-site", @"CORP\sccm", Site.Secure("pw"), out error));

        // A server with no site yields null, and the error text includes that server's name.
        Assert.Null(SCCMProxy.Connect("no-site", string.Empty, null, out error));
        Assert.Contains("no-site", error);

        var proxy = new SCCMProxy("conn-site", string.Empty, null);
        Assert.Equal("CON", proxy.getSmsSiteCode());
        Assert.Equal("CON", new SCCMProxy(connection).getSmsSiteCode());
        Assert.NotNull(proxy.Connect("conn-site", string.Empty, null));
        Assert.Null(proxy.Connect("no-site", string.Empty, null));
    }

    [Fact]
    public void UserCredentialsOnThisMachineFallBackToAPlainConnection()
    {
        Site.Local("LCL");
        string error;
        // The machine's own name with a domain account still connects to the local site.
        var connection = SCCMProxy.Connect(Environment.MachineName, @"CORP\sccm", Site.Secure("pw"), out error);
        Assert.Equal("LCL", SCCMProxy.getSmsSiteCode(connection));
        Assert.Equal("LCL", new SCCMProxy().getSmsSiteCode());
        Assert.Equal("LCL", SCCMProxy.getSmsSiteCodeFromRegistry());
    }

#pragma warning disable 618
    [Fact]
    public void KeepsOneSingleton()
    {
        Assert.Same(sccmSingleton.Instance, sccmSingleton.Instance);
    }
#pragma warning restore 618
}

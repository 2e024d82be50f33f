using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using sccmutilities;

// SCCMProxy keeps static state (events, type-wide locks), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A stand-in site server for one test, given its data through the WMI client as a caller would.
/// </summary>
class Site
{
    public readonly string Server;
    public readonly string Code;

    public Site(string server, string code)
    {
        Server = server;
        Code = code;
        Put(@"\\" + server + @"\root\sms", "SMS_ProviderLocation", new object[] { "SiteCode", code, "Machine", server, "ProviderForLocalSite", true });
    }

    /// <summary>The site server on this machine, under a new site code so that it starts empty.</summary>
    public static Site Local(string code)
    {
        foreach (ManagementObject location in Query(@"\\localhost\root\sms", "SMS_ProviderLocation"))
        {
            location.Delete();
        }
        return new Site(Environment.MachineName, code);
    }

    public static SecureString Secure(string text)
    {
        return SecureStringHelper.GetSecureString(text.ToCharArray());
    }

    public ManagementObject Add(string className, params object[] namesAndValues)
    {
        return Put(SitePath, className, namesAndValues);
    }

    /// <summary>The instances of a class, in the order they were put in.</summary>
    public ManagementObject[] All(string className)
    {
        return Query(SitePath, className);
    }

    public ManagementObject Find(string className, string property, object value)
    {
        return All(className).Single(i => Equals(i[property], value));
    }

    public WqlConnectionManager Connect()
    {
        string error;
        return SCCMProxy.Connect(Server, string.Empty, null, out error);
    }

    public SCCMProxy Proxy()
    {
        return new SCCMProxy(Connect());
    }

    /// <summary>A new DDR inbox folder, stored as the site's DDR path.</summary>
    public string Inbox()
    {
        string inbox = Path.Combine(Path.GetTempPath(), "inbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(inbox);
        string error;
        Proxy().CreateOobConfigObjectInfo("isos", @"\\files\isos", false, inbox, out error);
        return inbox;
    }

    /// <summary>The rules of a collection, as "name: query".</summary>
    public string[] Rules(string collectionName)
    {
        string id = SCCMProxy.getCollectionID(Connect(), collectionName);
        IResultObject collection = Connect().GetInstance("SMS_Collection.CollectionID='" + id + "'");
        return collection.GetArrayItems("CollectionRules").Select(r => r["RuleName"].StringValue + ": " + r["QueryExpression"].StringValue).ToArray();
    }

    /// <summary>The collection a collection is linked under.</summary>
    public string Parent(string collectionName)
    {
        string id = SCCMProxy.getCollectionID(Connect(), collectionName);
        return (string)All("SMS_CollectToSubCollect").Single(l => Equals(l["subCollectionID"], id))["parentCollectionID"];
    }

    private string SitePath
    {
        get { return @"\\" + Server + @"\root\sms\site_" + Code; }
    }

    private static ManagementObject[] Query(string scope, string className)
    {
        return new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery("SELECT * FROM " + className))
            .Get().Cast<ManagementObject>().ToArray();
    }

    private static ManagementObject Put(string scope, string className, object[] namesAndValues)
    {
        ManagementObject instance = new ManagementClass(scope + ":" + className).CreateInstance();
        for (int i = 0; i < namesAndValues.Length; i += 2)
        {
            instance[(string)namesAndValues[i]] = namesAndValues[i + 1];
        }
        instance.Put();
        return instance;
    }
}

/*
 * Serves as the base of the share-record classes: it holds the WMI property-name constants, the
 * IP, share, user, launch-context and key values of one record, and the two connections to the
 * site that its constructors set up. Its protected persist, fetch and delete work on the general
 * share WMI class, and the subclasses hide them with public versions of the same signature that
 * target their own classes. Records are written under a random 32-bit ResourceID, listed by launch
 * context, and deleted by IP, share name and launch context together. Values placed inside quoted
 * WQL strings go through EscapeWqlValue first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Management;
using System.Security.Cryptography;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
namespace sccmutilities
{
    /// <summary>
    /// This class exposes persistance layer for Share Information.
    /// </summary>
    [Serializable]
    public class ShareInformation
    {
        /**************************************************************
            *
            * Below are names in SMS_Torritix_DLCI_Share_Information class
            *
        *************************************************************/
        protected const string RESOURCEID = "ResourceID";
        protected const string SHARENAME = "ShareName";
        protected const string USERNAME = "UserName";
        protected const string LAUNCHCONTEXT = "LaunchContext";
        protected const string IPADDRESS = "Ip";

        private string _ip;
        private string _shareName;
        private string _user;
        private string _launchContext;
        
        /// <summary>
        /// _key holds ResourceID as an unsigned number, while the stored value is a signed 32-bit
        /// number with the same bits.
        /// </summary>
        private uint _key;
        
        /// <summary>
        /// Static, so one value serves every instance; the default constructor reads it only on a
        /// remote_distributed install, where it must already be set.
        /// </summary>
        public static string siteServerName { get; set; }

        /// <summary>
        /// _connection is the site WQL connection handed on to the records that fetch builds;
        /// _dlciConnection carries the share-record reads and writes in persist, fetch and delete.
        /// </summary>
        protected WqlConnectionManager _connection;
        protected utils.DLCIWMIConnector _dlciConnection;


        /// <summary>
        /// Public constructors, accessors and delegates
        /// </summary>       
        public String SHARE { get { return _shareName; } set { _shareName = value; } }
        public String USER { get { return _user; } set { _user = value; } }
        public String CTX { get { return _launchContext; } set { _launchContext = value; } }
        public UInt32 KEY { get { return _key; } set { _key = value; } }
        public String IP { get { return _ip; } set { _ip = value; } }
        /// <summary>
        /// Per instance and empty until persist fails, so the other methods log whatever value it
        /// holds at that point.
        /// </summary>
        protected string logPrefix = string.Empty;

        /// <summary>
        /// The constructor.
        /// </summary>
        public ShareInformation()
        {
            // The install type read from the registry decides the host: local_stand_alone connects
            // to the local machine through an empty host name, and remote_distributed connects to
            // siteServerName.
            SCCMProxy proxy = new SCCMProxy();

            SmsInstallType installMode = RegistryRef.getRegistryRef(false).SmsSetupType;
            if (installMode == SmsInstallType.local_stand_alone)
            {
                _connection = proxy.Connect(String.Empty, String.Empty, null);

                _dlciConnection = utils.DLCIWMIConnector.GetDLCIWMIConnector(String.Empty);
            }
            // Any other install type leaves both connections null, so the record methods later
            // fail and report false or null through their catch blocks.
            if (installMode == SmsInstallType.remote_distributed)
            {
                _connection = proxy.Connect(ShareInformation.siteServerName, String.Empty, null);

                _dlciConnection = utils.DLCIWMIConnector.GetDLCIWMIConnector(ShareInformation.siteServerName);
            }
            
        }
        /// <summary>
        /// The constructor.
        /// </summary>
        public ShareInformation(String hostname)
        {
            SCCMProxy proxy = new SCCMProxy();
            // Both connections go to the given host, and this constructor does not read the
            // registry.
            _connection = proxy.Connect(hostname, String.Empty, null);

            _dlciConnection = utils.DLCIWMIConnector.GetDLCIWMIConnector(hostname);

        }

        /// <summary>
        /// Instantiates a new instance of ShareInformation
        /// </summary>
        /// <param name="connection">connection to the site server</param>
        public ShareInformation(WqlConnectionManager connection)
        {
            _connection = connection;
            // The connection must carry a ServerName entry in its NamedValueDictionary, and the
            // connector is opened for that server.
            _dlciConnection = utils.DLCIWMIConnector.GetDLCIWMIConnector(connection.NamedValueDictionary["ServerName"].ToString());
        }

        /// <summary>
        /// Not virtual, so subclasses hide this method rather than override it; the same holds for
        /// fetch and delete.
        /// </summary>
        protected bool persist(String ip, String shareName, String launchContext, String user)
        {
            try
            {
                
                    ManagementObject instance = _dlciConnection.CreateInstance("SMS_Torritix_DLCI_Share_Information");

                    if (instance != null)
                    {
                        // The key is a random number read from the generator.
                        byte[] key = new byte[4];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        {
                            rng.GetBytes(key);
                        }
                        // BitConverter reads the four bytes in the machine's byte order into a
                        // signed int, so ResourceID covers the full Int32 range, negatives
                        // included.
                        instance[RESOURCEID] = BitConverter.ToInt32(key, 0);
                        instance[IPADDRESS] = ip;
                        instance[SHARENAME] = shareName;
                        instance[USERNAME] = user;
                        instance[LAUNCHCONTEXT] = launchContext;
                        instance.Put();

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                
            }
            catch (Exception ex)
            {
                logPrefix = String.Format("{0} - {1}(): ", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name);
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns every record with the given launch context, an empty list when none match, or
        /// null when the query gives no collection or throws.
        /// </summary>
        protected List<ShareInformation> fetch(String launchContext)
        {
            String queryString = String.Format("Select * from SMS_Torritix_DLCI_Share_Information WHERE LaunchContext ='{0}'", EscapeWqlValue(launchContext));

            try
            {
                ManagementObjectCollection obj = _dlciConnection.GetInstances(queryString);
                if (obj != null)
                {
                    List<ShareInformation> shareInfoCollection = new List<ShareInformation>();
                    foreach (ManagementObject shareInfo in obj)
                    {
                        // Each result becomes a plain ShareInformation built from this object's
                        // connection, never a subclass instance.
                        ShareInformation share = new ShareInformation(_connection);
                        // A missing property makes ToString throw, and the catch then turns the
                        // whole call into a null result.
                        share.IP = shareInfo[IPADDRESS].ToString();
                        share.SHARE = shareInfo[SHARENAME].ToString();
                        share.USER = shareInfo[USERNAME].ToString();
                        share.CTX = shareInfo[LAUNCHCONTEXT].ToString();
                        // The stored ResourceID is a signed number; its bits are kept as the key.
                        share.KEY = unchecked((uint)long.Parse(shareInfo[RESOURCEID].ToString()));

                        shareInfoCollection.Add(share);
                    }
                    return shareInfoCollection;
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(logPrefix, "Failed to retrieve value");
                    return null;
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true whenever the query gives a collection, whether or not any record matched,
        /// and deletes every match.
        /// </summary>
        protected bool delete(string ip, string shareName, string launchContext)
        {
            string query = string.Empty;
            try
            {
                    query = String.Format("Select * from SMS_Torritix_DLCI_Share_Information WHERE Ip = '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}'", EscapeWqlValue(ip), EscapeWqlValue(shareName), EscapeWqlValue(launchContext));

                    ManagementObjectCollection obj = _dlciConnection.GetInstances(query);
                    if (obj != null)
                    {
                        foreach (ManagementObject shareInfo in obj)
                        {
                            shareInfo.Delete();
                        }

                        return true;
                    }

                    return false;
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, logPrefix, ex);
                return false;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted WQL string.
        /// </summary>
        protected static string EscapeWqlValue(string value)
        {
            // null is passed through unchanged; String.Format then renders it as an empty string
            // inside the quotes.
            if (value == null)
                return null;
            // Backslashes are doubled before quotes are escaped, because in the reverse order the
            // backslash added for each quote would be doubled as well; C:\a'b becomes C:\\a\'b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public delegate int helper();

    }
}

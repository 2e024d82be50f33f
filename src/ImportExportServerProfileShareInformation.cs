/*
 * Keeps share records for the import/export server-profile feature in their own WMI class, working
 * through the DLCI connector inherited from ShareInformation, which also supplies the
 * property-name constants, the connections and EscapeWqlValue. persist writes one record under a
 * random key. fetch reads every record of one launch context back into new objects that reuse this
 * object's site connection. delete removes every record that matches an IP, share name and launch
 * context. These three hide the base class's methods of the same signature, differ from them
 * mainly in the WMI class they target, and log failures and turn them into false or null rather
 * than throwing.
 */
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

namespace sccmutilities
{
    /// <summary>
    /// This class exposes persistance layer for ImportExportServerProfile Share Information.
    /// </summary>
    public class ImportExportServerProfileShareInformation : ShareInformation
    {

        public ImportExportServerProfileShareInformation()
            : base()
        {
        }

        public ImportExportServerProfileShareInformation(WqlConnectionManager connection)
            : base(connection)
        {

        }

        public bool persist(String ip, String shareName, String launchContext, String user)
        {
            try
            {
                    // A null instance leads straight to false with nothing written.
                    ManagementObject instance = _dlciConnection.CreateInstance("SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information");

                    if (instance != null)
                    {
                        // Four random bytes become the signed 32-bit ResourceID, so the key can be
                        // negative; fetch later turns it back into the unsigned KEY.
                        byte[] key = new byte[4];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        {
                            rng.GetBytes(key);
                        }
                        instance[RESOURCEID] = BitConverter.ToInt32(key, 0);
                        instance[IPADDRESS] = ip;
                        instance[SHARENAME] = shareName;
                        instance[USERNAME] = user;
                        instance[LAUNCHCONTEXT] = launchContext;
                        // The record is stored only once Put returns; an exception from Put is
                        // logged and gives false.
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
                // logPrefix is assigned only here, so fetch and delete on this object log an empty
                // prefix until a persist call has failed once.
                logPrefix = String.Format("{0} - {1}(): ", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name);
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return false;
            }
        }

        public List<ImportExportServerProfileShareInformation> fetch(String launchContext)
        {
            // The launch context is escaped before it is quoted into the WQL filter; a null
            // context is formatted as an empty string, so the filter then compares against ''.
            String queryString = String.Format("Select * from SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information WHERE LaunchContext ='{0}'", EscapeWqlValue(launchContext));

            try
            {
                ManagementObjectCollection obj = _dlciConnection.GetInstances(queryString);
                if (obj != null)
                {
                    List<ImportExportServerProfileShareInformation> shareInfoCollection = new List<ImportExportServerProfileShareInformation>();
                    foreach (ManagementObject shareInfo in obj)
                    {
                        // Each result becomes a new object made through the connection
                        // constructor, which skips the registry lookup done by the default
                        // constructor.
                        ImportExportServerProfileShareInformation share = new ImportExportServerProfileShareInformation(_connection);
                        share.IP = shareInfo[IPADDRESS].ToString();
                        share.SHARE = shareInfo[SHARENAME].ToString();
                        share.USER = shareInfo[USERNAME].ToString();
                        share.CTX = shareInfo[LAUNCHCONTEXT].ToString();
                        // ResourceID passes through long and an unchecked cast so that a negative
                        // stored key keeps its bits: -1 parses to -1L and becomes 4294967295.
                        share.KEY = unchecked((uint)long.Parse(shareInfo[RESOURCEID].ToString()));

                        shareInfoCollection.Add(share);
                    }
                    return shareInfoCollection;
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(logPrefix, "Failed to retrieve value");
                    // null, rather than an empty list, signals that the query gave no collection;
                    // an empty list means only that no records matched.
                    return null;
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(logPrefix, ex.Message, ex);
                return null;
            }
        }

        public bool delete(string ip, string shareName, string launchContext)
        {
            string query = string.Empty;
            try
            {
                    query = String.Format("Select * from SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information WHERE Ip = '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}'", EscapeWqlValue(ip), EscapeWqlValue(shareName), EscapeWqlValue(launchContext));

                    ManagementObjectCollection obj = _dlciConnection.GetInstances(query);
                    if (obj != null)
                    {
                        foreach (ManagementObject shareInfo in obj)
                        {
                            // Every matching record is deleted, so duplicates that share the three
                            // values all go.
                            shareInfo.Delete();
                        }

                        // true is returned even when no record matched.
                        return true;
                    }

                    return false;
                
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(logPrefix, ex.Message, ex);
                return false;
            }
        }
    }
}

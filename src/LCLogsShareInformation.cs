/*
 * Keeps share records for LC logs in their own WMI class, following the same pattern as the other
 * ShareInformation subclasses. persist writes one record under a random key, fetch rebuilds every
 * record of a launch context as a new object, and delete removes every record that matches an IP,
 * share name and launch context. Path joins the IP and SHARE values into a UNC-style share path.
 * Unlike the other share classes, delete here catches only ManagementException, so other exception
 * types reach the caller.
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
    /// This class exposes persistance layer for LC Logs Share Information.
    /// </summary>
    public class LCLogsShareInformation : ShareInformation
    {

        /// <summary>
        /// Two separator characters, the IP, one separator and then the share name: with IP "host"
        /// and SHARE "logs" on Windows this gives \\host\logs, and null parts become empty strings,
        /// giving \\\ for an empty object.
        /// </summary>
        public String Path { get { return String.Concat(new String(System.IO.Path.DirectorySeparatorChar, 2), IP, new String(System.IO.Path.DirectorySeparatorChar, 1), SHARE); } }
        public LCLogsShareInformation()
            : base()
        {
        }
        public LCLogsShareInformation(WqlConnectionManager connection)
            : base(connection)
        {

        }
        public bool persist(String ip, String shareName, String launchContext, String user)
        {
            try
            {
                
                    // A null instance means nothing is written and false is returned.
                    ManagementObject instance = _dlciConnection.CreateInstance("SMS_Torritix_DLCI_LCLogs_Share_Information");

                    if (instance != null)
                    {
                        // Four random bytes are read as a signed 32-bit ResourceID, so keys may be
                        // negative; fetch keeps their bits in the unsigned KEY.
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
                        // The record exists only after Put returns; an exception from Put is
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
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return false;
            }
        }

        public List<LCLogsShareInformation> fetch(String launchContext)
        {
            string results = null;
            // Escaping stops a quote or backslash in the context from ending the quoted WQL string
            // early: a'b is sent as a\'b.
            String queryString = String.Format("Select * from SMS_Torritix_DLCI_LCLogs_Share_Information WHERE LaunchContext ='{0}'", EscapeWqlValue(launchContext));

            try
            {
                ManagementObjectCollection obj = _dlciConnection.GetInstances(queryString);
                if (obj != null)
                {
                    List<LCLogsShareInformation> shareInfoCollection = new List<LCLogsShareInformation>();
                    foreach (ManagementObject shareInfo in obj)
                    {
                        // Each record gets its own object made with the connection constructor,
                        // which takes this object's site connection instead of reading the install
                        // type from the registry.
                        LCLogsShareInformation share = new LCLogsShareInformation(_connection);
                        share.IP = shareInfo[IPADDRESS].ToString();
                        share.SHARE = shareInfo[SHARENAME].ToString();
                        share.USER = shareInfo[USERNAME].ToString();
                        share.CTX = shareInfo[LAUNCHCONTEXT].ToString();
                        // Parsing through long and then casting unchecked keeps the bits of a
                        // negative stored key: -2 becomes 4294967294.
                        share.KEY = unchecked((uint)long.Parse(shareInfo[RESOURCEID].ToString()));

                        shareInfoCollection.Add(share);
                    }
                    return shareInfoCollection;
                }
                else
                {
                    // This branch builds logPrefix from the running method, so the debug line
                    // names the declaring type and fetch.
                    logPrefix = String.Format("{0} - {1}(): ", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name);
                    DLCUtilLogger.Instance.WriteServerDebug(logPrefix, logPrefix + "Failed to retrieve value:" + results);
                    // null means the query gave no collection, as opposed to an empty list when
                    // nothing matched.
                    return null;
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return null;
            }
        }

        public bool delete(string ip, string shareName, string launchContext)
        {
            string query = string.Empty;
            try
            {
                    query = String.Format("Select * from SMS_Torritix_DLCI_LCLogs_Share_Information WHERE Ip= '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}'", EscapeWqlValue(ip), EscapeWqlValue(shareName), EscapeWqlValue(launchContext));

                    ManagementObjectCollection obj = _dlciConnection.GetInstances(query);
                    if (obj != null)
                    {
                        foreach (ManagementObject shareInfo in obj)
                        {
                            // All matching records are deleted, and true is returned even if none
                            // matched.
                            shareInfo.Delete();
                        }

                        return true;
                    }

                    return false;
                
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is caught here; other exception types propagate to the
                // caller instead of becoming false.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                return false;
            }
        }
    }
}

/*
 * Reads and rewrites Configuration Manager discovery data for remote-management controllers and
 * the servers they sit in. GetIdracMacAddresses reads a server's MAC addresses. The three Update
 * methods each look up one SMS_R_iDRAC row by NetbiosName, copy its identifying fields into a
 * DDRFile with one new or changed property, and write that file into the site's DDR inbox.
 * UpdateServerEntries walks every controller record that lacks an SMBIOS GUID, asks the controller
 * over WS-Management for its platform GUID, converts it with ConvertPlatformGUIDtoSMBIOSGUID, and
 * writes a DDR for the controller and, when needed, for the matching system record.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Linq;
using System.Text.RegularExpressions;
using DLC.ConfigUtility.Common;
using DLC.ConfigUtility.Types;
using smsclictr.automation;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using utils;
using wsmanutilities;

namespace sccmutilities
{
    // Since the dest lib is not a CLS_Compliant lib - disbale this warning
    // Not Marking CLSCompliant since this library is not exposed external to the app.
    #pragma warning disable 3003
    public partial class SCCMProxy
    #pragma warning restore 3003
    {
        /**
         * GetIdracMacAddresses will return the Mac Addresses of a server
         *  corresponding to the given host name
         * @param hostName -
         *          Netbios name of the particular device
         *  @param errorString -
         *          Any error String while executing this method will be reported here
         *  @return
         *          Mac Addresses of the host
         */
        public IList<string> GetIdracMacAddresses(string hostName, out string errorString)
        {
            // The list starts empty and is returned on every path, so callers get an empty list
            // rather than null on failure and must check errorString to tell the cases apart.
            IList<string> hostMacAddr = new List<string>();
            errorString = string.Empty; // Assume no errors
            if (!string.IsNullOrEmpty(hostName))
            {
                // The host name is passed through EscapeWqlValue before it goes inside the quoted
                // WQL literal.
                string query = string.Format("Select * from SMS_R_SYSTEM where NetbiosName='{0}'", EscapeWqlValue(hostName));
                try
                {
                    List<IResultObject> results = this.execWmiQueryWrapper(query, out errorString);

                    // When the query wrapper reports an error, the else branch replaces that text
                    // with "Unable to find host", so the wrapper's own message only reaches the
                    // caller when results is null and no error was set.
                    if (string.IsNullOrEmpty(errorString) && results != null)
                    {
                        foreach (IResultObject wmiObj in results)
                        {
                            // Get() is called on each result object before any property is read
                            // from it.
                            wmiObj.Get();
                            // A system with no MACAddresses property value is skipped rather than
                            // treated as an error.
                            string[] macAddresses = wmiObj["MACAddresses"] == null ? null : wmiObj["MACAddresses"].StringArrayValue;

                            if (macAddresses != null)
                            {
                                // Addresses from every matching system row are appended in order
                                // with no de-duplication, so two rows sharing a NetbiosName can
                                // give repeated entries.
                                foreach (string result in macAddresses)
                                {
                                    hostMacAddr.Add(result);                   
                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::GetIdracMacAddresses() - Match:" + result);
                                }
                            }
                        }
                        // Rows were found but none carried any address; this is reported as an
                        // error even though the query itself succeeded.
                        if (hostMacAddr.Count == 0)
                        {
                            errorString = "Unable to find a MacAddress for host " + hostName;
                            DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::GetIdracMacAddresses() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Unable to find host " + hostName;
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::GetIdracMacAddresses() -" + errorString);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the query or property access ends the method here;
                    // addresses gathered before the throw stay in the returned list.
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::GetIdracMacAddresses() - Exception : ", ex);
                }
            }
            else
            {
                // A null or empty host name never reaches the query; the empty list comes back
                // with this message.
                errorString = "HostName param is NULL";
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::GetIdracMacAddresses() - " + errorString);
            }
            return hostMacAddr;
        }

        /// <summary>
        /// Rebuilds the GUID groups in a new order, reversing the byte pairs inside the first three
        /// groups. For input 00112233-4455-6677-8899-AABBCCDDEEFF the steps give CCDDEEFF, then
        /// -AABB-, then 8899-, then 7766-, then 5544, 3322, 1100, so the result is
        /// CCDDEEFF-AABB-8899-7766-554433221100. Input with fewer than five dash-separated groups,
        /// or groups shorter than the substrings taken, throws, and the caller has no try block
        /// around it.
        /// </summary>
        private static string ConvertPlatformGUIDtoSMBIOSGUID(string platformGUID)
        {
            string smbios = string.Empty;
            // Index 0 to 4 of this array are used below, so a five-group GUID is required.
            string[] guidBytes = platformGUID.Split('-');

            // SMBIOS GUID has 16 bytes, so PlatformGUID should be of the format nnnnnnnn-nnnn-nnnn-nnnn-nnnn24nnnnnn.
            // There's an extra 'nnnn' in embedded NIC, so append an extra 'n' if a length is 35
            if (platformGUID.Length == 35)
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::ConvertPlatformGUIDtoSMBIOSGUID() - Appending extra character to SMBIOSGUID");
                // The padded group is written back into guidBytes so the substring steps below see
                // twelve characters, matching a normal thirty-six-character GUID.
                guidBytes[4] = string.Format("{0}4", guidBytes[4]);
            }           
           
            // Characters from index 4 to the end of the last group come first, then its first four
            // characters form the second group.
            smbios = string.Format("{0}{1}", smbios, guidBytes[4].Substring(4));
            smbios = string.Format("{0}-{1}-", smbios, guidBytes[4].Substring(0, 4));
            smbios = string.Format("{0}{1}-", smbios, guidBytes[3]);
            // Groups 2, 1 and 0 are emitted with their two-character pairs in reverse order; group
            // 3 is copied as it is.
            smbios = string.Format("{0}{1}{2}-", smbios, guidBytes[2].Substring(2,2), guidBytes[2].Substring(0,2));
            smbios = string.Format("{0}{1}{2}", smbios, guidBytes[1].Substring(2,2), guidBytes[1].Substring(0,2));
            smbios = string.Format("{0}{1}{2}", smbios, guidBytes[0].Substring(6,2), guidBytes[0].Substring(4,2));
            smbios = string.Format("{0}{1}{2}", smbios, guidBytes[0].Substring(2,2), guidBytes[0].Substring(0,2));
            return smbios;
        }

        // Hides the values of entries whose key points to a password
        private static object MaskSensitiveValue(string key, object value)
        {
            // The match is case-insensitive and on a substring, so keys such as "Password" or
            // "PASSPHRASE" are masked too; a null key is never masked.
            if (key != null && key.IndexOf("pass", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "********";
            }
            return value;
        }

        // The debug data written out encapsulates data for an active connection, this can include
        // sensitive information for ex: Username, password etc. Hence limiting exposure of
        // sensitive data by limiting only to debug places only 
        private static void DebugConnectionInfo(WqlConnectionManager conn)
        {
            // A null connection logs nothing.
            if (conn == null)
            {
                return;
            }
            // Every named value and every context entry is logged at debug level with its value
            // passed through MaskSensitiveValue, and the connection's ToString() text is logged
            // last without masking.
            foreach (KeyValuePair<string, object> kvp in conn.NamedValueDictionary)
            {
                string dbgStr = string.Format("SCCMProxy::DebugConnectionInfo() - NamedValueDictionary - Key:{0}, value:{1}", kvp.Key,
                                                MaskSensitiveValue(kvp.Key, kvp.Value));
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, dbgStr);
            }

            foreach (KeyValuePair<string, object> kvp in conn.Context)
            {
                string dbgStr = string.Format("SCCMProxy::DebugConnectionInfo() - Context - Key:{0}, value:{1}", kvp.Key, MaskSensitiveValue(kvp.Key, kvp.Value));
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, dbgStr);
            }

            string dbgStr1 = string.Format("SCCMProxy::DebugConnectionInfo() - connectionScope:{0}", conn.ToString());
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, dbgStr1);
        }   

        /// <summary>
        /// Looks up the controller record whose NetbiosName equals hostName and writes a DDR that
        /// sets its IP Addresses property to IpAddr. Returns true only once DDRWrite has run; any
        /// failed step, including an exception, is logged under hostName and gives false.
        /// </summary>
        public static bool UpdateiDRACIP(string sccmHostName, string IpAddr, string hostName,
                                            string siteCode)
        {
            // Default to a fail
            bool opSucceeded = false;
            try
            {                
                string errorStr = string.Empty;

                // Connects with an empty string and null for the second and third arguments; a
                // non-null connection with a non-empty error string is still treated as a failed
                // connect.
                WqlConnectionManager conn = SCCMProxy.Connect( sccmHostName,
                                             string.Empty, null, out errorStr);
                if ((conn != null) && (string.IsNullOrEmpty(errorStr)))
                {
                    // hostName is escaped with EscapeWqlValue before going into the quoted
                    // literal.
                    string idracQuery = string.Format("Select * from SMS_R_iDRAC where NetbiosName = '{0}'", EscapeWqlValue(hostName));
                    IResultObject idracResultSet = conn.QueryProcessor.ExecuteQuery(idracQuery);
                    IResultObject resultObject = null;

                    if (idracResultSet != null)
                    {
                        // Only the first row is kept; further rows with the same NetbiosName are
                        // ignored.
                        foreach (IResultObject idrac in idracResultSet)
                        {
                            idrac.Get();
                            resultObject = idrac;
                            break;
                        }

                        // An empty result set leaves resultObject null, which is reported as a
                        // missing instance rather than a missing result set.
                        if (resultObject != null)
                        {
                            resultObject.Get();

                            var androidDdr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                            // StringValue is trimmed directly, so a record with no NetbiosName or
                            // SMBIOSGUID value throws here and is handled by the outer catch.
                            string netbiosName = resultObject["NetbiosName"].StringValue.Trim();
                            string[] macAddresses = resultObject["MACAddresses"].StringArrayValue;
                            string smBiosGuid = resultObject["SMBIOSGUID"].StringValue.Trim();
                          
                            // Each property is written with a maximum length of 64; the name is
                            // flagged ADDPROP_NAME and the address list ADDPROP_KEY with
                            // ADDPROP_ARRAY, so the MAC list is the key field of this DDR.
                            androidDdr.DDRAddString("Netbios Name", netbiosName,
                                64, 
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                            androidDdr.DDRAddStringArray("MAC Addresses", macAddresses,
                               64,
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                            // Set the requested newer IP address
                            androidDdr.DDRAddString("IP Addresses", IpAddr, 64, 
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                            // The current SMBIOS GUID is copied from the record into the DDR
                            // alongside the new IP value.
                            androidDdr.DDRAddString("SMBIOS GUID", smBiosGuid,             
                                64,                      
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                            
                            // The file name depends only on hostName, so repeated updates for one
                            // host use the same file name.
                            string ddrFile = "Idrac-" + hostName + ".ddr";
                            // The inbox location is used as a composite format string below, so
                            // the file name lands where its {0} placeholder sits; a location
                            // without a placeholder would be used unchanged.
                            string cfgMgrInbox = getDDRInboxLocation(conn);

                            if (!string.IsNullOrEmpty(cfgMgrInbox))
                            {
                                string ddrPath = string.Format(cfgMgrInbox, ddrFile);
                                DLCUtilLogger.Instance.WriteServerInfo(hostName, "Writing the DDR to the path " + ddrPath);
                                // opSucceeded is set only after DDRWrite returns, so an exception
                                // thrown while writing leaves the result false.
                                androidDdr.DDRWrite(ddrPath);
                                opSucceeded = true;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the DDR path");
                            }
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                        }
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to connect to the SCCM site server");
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating IP", ex);
            }
            return opSucceeded;
        }

        /// <summary>
        /// Same lookup-and-write sequence as UpdateiDRACIP, keyed on serviceTag matched against
        /// NetbiosName, but the DDR carries OSName as the changed property. Returns true once the
        /// DDR is written, false on any logged failure or exception.
        /// </summary>
        public static bool UpdateiDRACOSName(string sccmHostName, string OSName, string serviceTag, string siteCode)
        {
            // Default to a fail
            bool opSucceeded = false;
            try
            {
                string errorStr = string.Empty;

                WqlConnectionManager conn = SCCMProxy.Connect(sccmHostName,
                                             string.Empty, null, out errorStr);
                if ((conn != null) && (string.IsNullOrEmpty(errorStr)))
                {
                    // serviceTag is compared against the NetbiosName column of SMS_R_iDRAC.
                    string idracQuery = string.Format("Select * from SMS_R_iDRAC where NetbiosName = '{0}'", EscapeWqlValue(serviceTag));
                    IResultObject idracResultSet = conn.QueryProcessor.ExecuteQuery(idracQuery);
                    IResultObject resultObject = null;

                    if (idracResultSet != null)
                    {
                        foreach (IResultObject idrac in idracResultSet)
                        {
                            idrac.Get();
                            resultObject = idrac;
                            break;
                        }

                        if (resultObject != null)
                        {
                            resultObject.Get();

                            var androidDdr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                            string netbiosName = resultObject["NetbiosName"].StringValue.Trim();
                            string[] macAddresses = resultObject["MACAddresses"].StringArrayValue;
                            string smBiosGuid = resultObject["SMBIOSGUID"].StringValue.Trim();
                            // The resource id is read here only to be logged below; it is not
                            // added to the DDR.
                            int resourceId = resultObject["ResourceId"].IntegerValue;

                            // Here the name is flagged ADDPROP_KEY rather than ADDPROP_NAME, so
                            // both the name and the MAC list are key fields in this DDR, and no
                            // SMBIOS GUID property is written.
                            androidDdr.DDRAddString("Netbios Name", netbiosName,
                                64,
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY );
                            androidDdr.DDRAddStringArray("MAC Addresses", macAddresses,
                               64,
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                            // Set the requested newer OSName
                            androidDdr.DDRAddString("OSName", OSName, 64,
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                            DLCUtilLogger.Instance.WriteServerInfo(serviceTag, "USING ResourceId" + resourceId);
                            // The file name matches the one built from a host name in the other
                            // update methods when serviceTag equals that host name.
                            string ddrFile = "Idrac-" + serviceTag + ".ddr";
                            string cfgMgrInbox = getDDRInboxLocation(conn);

                            if (!string.IsNullOrEmpty(cfgMgrInbox))
                            {
                                // The inbox location is a format string; the file name fills its
                                // {0} placeholder.
                                string ddrPath = string.Format(cfgMgrInbox, ddrFile);
                                DLCUtilLogger.Instance.WriteServerInfo(serviceTag, "Writing the DDR to the path " + ddrPath);
                                androidDdr.DDRWrite(ddrPath);
                                opSucceeded = true;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(serviceTag, "Unable to get the DDR path");
                            }
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(serviceTag, "Unable to get the iDRAC instance");
                        }
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerError(serviceTag, "Unable to get the resource ID");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(serviceTag, "Unable to connect to the SCCM site server");
                }
            }
            catch (Exception ex)
            {
                // Logged failures from this method reuse the "updating IP" wording.
                DLCUtilLogger.Instance.WriteServerError(serviceTag, "Exception while updating IP", ex);
            }
            return opSucceeded;
        }

        /**
         * This method updates the sms_r_idrac table with the provided property and its value. 
         * This method generates a DDR and updates the property.
         * 
         */
        public static bool UpdatePropertyOfiDRAC(string sccmHostName, string propertyName, string propertyValue, string hostName,
                                            string siteCode)
        {
            // Default to a fail
            bool opSucceeded = false;
            try
            {
                string errorStr = string.Empty;

                WqlConnectionManager conn = SCCMProxy.Connect(sccmHostName,
                                             string.Empty, null, out errorStr);
                if ((conn != null) && (string.IsNullOrEmpty(errorStr)))
                {
                    string idracQuery = string.Format("Select * from SMS_R_iDRAC where NetbiosName = '{0}'", EscapeWqlValue(hostName));
                    IResultObject idracResultSet = conn.QueryProcessor.ExecuteQuery(idracQuery);
                    IResultObject resultObject = null;

                    if (idracResultSet != null)
                    {
                        foreach (IResultObject idrac in idracResultSet)
                        {
                            idrac.Get();
                            resultObject = idrac;
                            break;
                        }

                        if (resultObject != null)
                        {
                            resultObject.Get();

                            var androidDdr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                            string netbiosName = resultObject["NetbiosName"].StringValue.Trim();
                            // No SMBIOS GUID is read or written here; only the name and the MAC
                            // list identify the record.
                            string[] macAddresses = resultObject["MACAddresses"].StringArrayValue;
                          
                            DLCUtilLogger.Instance.WriteServerInfo(hostName, "Writing the DDR for the Host: " + netbiosName);
                            DLCUtilLogger.Instance.WriteServerInfo(hostName, "Writing the DDR for updating " + propertyName + " with value " + propertyValue);
                            androidDdr.DDRAddString("Netbios Name", netbiosName,
                                64,
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                            androidDdr.DDRAddStringArray("MAC Addresses", macAddresses,
                               64,
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                               DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                            // Set the requested propertyValue to cooresponding propertyName . 
                            androidDdr.DDRAddString(propertyName, propertyValue, 64,
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                            
                            string ddrFile = "Idrac-" + hostName + ".ddr";
                            string cfgMgrInbox = getDDRInboxLocation(conn);

                            if (!string.IsNullOrEmpty(cfgMgrInbox))
                            {
                                // The file name fills the {0} placeholder of the inbox format
                                // string, as in the other update methods.
                                string ddrPath = string.Format(cfgMgrInbox, ddrFile);
                                DLCUtilLogger.Instance.WriteServerInfo(hostName, "Writing the DDR to the path " + ddrPath);
                                androidDdr.DDRWrite(ddrPath);
                                opSucceeded = true;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the DDR path");
                            }
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                        }
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to connect to the SCCM site server");
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating the property", ex);
            }
            return opSucceeded;
        }
       
    
        /// <summary>
        /// Reads the DDRPath column of the first settings row with ResourceID=1 through the given
        /// proxy. Returns an empty string when the proxy is null, the query reports an error or
        /// returns nothing, or an exception is thrown; only the null proxy and the exception are
        /// logged.
        /// </summary>
        private static string getSmsDDRInboxPath(SCCMProxy sccmprox)
        {
            string CfgMgrInbox = string.Empty;
            string error = string.Empty;
            try
            {
                if (sccmprox != null)
                {
                    string query = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";
                    List<IResultObject> results = sccmprox.execWmiQueryWrapper(query, out error);
                    // A query error is not logged here; the caller sees the empty return value
                    // only.
                    if (string.IsNullOrEmpty(error) && results != null && results.Count > 0)
                    {
                        foreach (IResultObject wmiObj in results)
                        {
                        wmiObj.Get();
                        // Only the first row's DDRPath is used; a missing property value throws
                        // and is handled by the catch below.
                        CfgMgrInbox = wmiObj["DDRPath"].StringValue;
                        break;

                        }
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Found DDR path: " + CfgMgrInbox);
                    }              
                }
                else
                {
                    error = "Connection param is NULL";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsDDRInboxPath() " + error);
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsDDRInboxPath():" + ex.Message);
            }
            // Unlike getDDRInboxLocation, this value is a plain directory; UpdateServerEntries
            // appends a backslash and the file name to it.
            return CfgMgrInbox;
        }
        /**
         * This method is used to update the missing SMBIOSGUID property in SMS_R_IDRAC.
         * This function queries the database for any Torritix LifeCycle Controllers and updates
         * the SMBIOSGUID that do not have one by generating the GUID from the SystemView enumeration
         * of the host. This method also looks for the corresponding System object in the database
         * by using the NetbiosName and updates the SMBIOSGUID as well.
         * 
         * Arguments:  None.
         * 
         */
        public bool UpdateServerEntries()
        {
            //status of this transaction, default to successful.
            //if any one of the system is not updated, then return value will be false
            string query;
            string error = string.Empty;
            bool success = true;

            //getting the collection id of torritix collection
            //we will query within this collection
            query = string.Format("Select * from SMS_Collection WHERE Name='All Torritix Lifecycle Controller Servers'");
            // The collection is only checked for existence; nothing from the returned rows is used
            // later.
            List<IResultObject> sccmTorritixCollections = this.execWmiQueryWrapper(query, out error);
            if (!String.IsNullOrEmpty(error))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Error querying for Torritix collections in Configuration Manager: " + error);
                return false;
            }

            if ((sccmTorritixCollections == null) || (sccmTorritixCollections.Count <= 0))
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "No Torritix collections present in Configuration Manager");
                return false;
            }

            query = string.Format("Select * from SMS_R_IDRAC");
            List<IResultObject> sccmIdracs = this.execWmiQueryWrapper(query, out error);
            if (!string.IsNullOrEmpty(error))
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Error querying for Torritix Lifecycle Controller Servers in Configuration Manager : " + error);
                return false;
            }

            // No controller records at all is treated as success, not as an error.
            if ((sccmIdracs == null) || (sccmIdracs.Count <= 0))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "No Torritix LifeCycle Controllers found in Configuration Manager");
                return true;
            }

            //once a LifeCycle Controller has the SMBIOSGUID property, query only those with a missing value
            foreach (IResultObject wmiObj in sccmIdracs)
            {
                // Get() loads the full object so PropertyNames reflects every property of the
                // class.
                wmiObj.Get();

                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Checking for Torritix LifeCycle Controllers with SMBIOSGUID property");
                // The first record that carries an SMBIOSGUID property causes the whole list to be
                // replaced with only those records whose SMBIOSGUID is null or empty, and the loop
                // stops. If no record carries the property, every record from the earlier query is
                // processed.
                if (wmiObj.PropertyNames.Contains("SMBIOSGUID"))
                {
                    query = string.Format("select * from SMS_R_iDRAC WHERE (SMBIOSGUID IS NULL OR SMBIOSGUID = '')");
                    // Clear runs before the reassignment; the break leaves the foreach at once, so
                    // the enumerator over the cleared list is not advanced again.
                    sccmIdracs.Clear();
                    sccmIdracs = this.execWmiQueryWrapper(query, out error);
                    if (string.IsNullOrEmpty(error))
                        break;

                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "Error querying for Torritix Lifecycle Controller Servers in Configuration Manager : " + error);
                    // A failed narrower query aborts the run rather than falling back to the full
                    // list.
                    return false;
                }
            }

            if ((sccmIdracs == null) || (sccmIdracs.Count <= 0))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "All Lifecycle Controllers in the Torritix collection are up to date");                
                return true;
            }

            //collect credentials to contact each of the Torritix Lifecycle controllers
            string user = string.Empty;
            SecureString pass = null;
            bool trustCert = false;
            bool skipCnCheck = false;

            // The credentials are read once and reused for every controller's WS-Management and
            // SystemView connections below.
            error = getWSManCredentials(out user, out pass, out trustCert, out skipCnCheck);
            if (!string.IsNullOrEmpty(error))
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Unable to get WSMan credentials from Configuration Manager : " + error);
                return false;
            }

            // The DDR path is read once for the whole run. If it cannot be read it comes back
            // empty, and the run fails before any DDR is written.
            string CfgMgrInbox = getSmsDDRInboxPath(this);
            if (string.IsNullOrEmpty(CfgMgrInbox))
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Unable to get the DDR inbox path from Configuration Manager");
                return false;
            }

            // Each controller's stored IP address is used to reach it over WS-Management; its
            // stored MAC list is copied into the DDR later.
            foreach (IResultObject wmiObj in sccmIdracs)
            {
                wmiObj.Get();
                string hostname = wmiObj["NetbiosName"].StringValue.Trim();
                string ip = wmiObj["IPAddresses"].StringValue.Trim();
                string[] macAddresses = wmiObj["MACAddresses"].StringArrayValue;

                // A missing NetbiosName or IPAddresses value throws on Trim above; no catch in
                // this method handles it.
                WSManProxy wsman = new WSManProxy(ip, new AuthInfo(user, pass, trustCert, skipCnCheck));

                string[] hostmacaddresses = null;
                if ((wsman != null) && (wsman.initStatus))
                {
                    // Returns the MAC addresses of the host server that the controller manages,
                    // which are then matched against system records.
                    hostmacaddresses = wsman.getHostMacAddresses(out error);
                    if (!(String.IsNullOrEmpty(error)) || (hostmacaddresses == null))
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, hostname + ": Getting host macaddresses failed with error - " + error);
                        // Skipped controllers here do not set success to false.
                        continue;
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, hostname + ": Unable to launch WSMAN connection");
                    continue;
                }

                // The controller is updated only when at least one of its host's MAC addresses
                // appears on some SMS_R_SYSTEM record.
                if (ActiveIdrac(hostmacaddresses, this))
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": Getting SystemView for IDRAC with IP: " + ip);

                    //the MAc address link was found.. now call wsman to get the platformguid.
                    WSSystemView wssysView = new WSSystemView(ip, new AuthInfo(user, pass, trustCert, skipCnCheck));

                    SystemView sysView = wssysView.GetSystemView();

                    if ((sysView == null) || string.IsNullOrEmpty(sysView.PlatformGUID))
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, hostname + ": Unable to get SystemView enumeration from LifeCycle Controller");
                        success = false;
                        continue; //failed in getting the datafrom ip.. dont made anymore process. go to next ip.
                    }

                    //create serivicetag ddr for SMS_R_IDRAC and sms_r_system update
                    string smbiosguid = ConvertPlatformGUIDtoSMBIOSGUID(sysView.PlatformGUID.ToUpper());

                    // A converted GUID equal to ZeroGUID is treated as invalid data from the
                    // controller and the record is left unchanged.
                    if ((sysView == null) || (smbiosguid.Equals(ZeroGUID)))
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, hostname + ": No SystemView info or invalid GUID");
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, hostname + ": Please upgrade firmware for " + hostname + " and rerun this utility");
                        success = false;
                        continue;
                    }
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": SMBIOSGUID -  " + smbiosguid);

                    // Each controller DDR is built with the site code from getSmsSiteCode, with
                    // the name flagged ADDPROP_NAME and the MAC list as the array key, as in the
                    // single-record update methods.
                    DDRFile ddrIdrac = new DDRFile("iDRAC",
                        "CustomAgent",
                        this.getSmsSiteCode());

                    ddrIdrac.DDRAddString("Netbios Name", hostname, 64,
                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                    ddrIdrac.DDRAddStringArray("MAC Addresses", macAddresses,
                            64,
                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                    ddrIdrac.DDRAddString("SMBIOS GUID", smbiosguid, 64,
                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                    // Model comes from the same SystemView reply as the GUID and is written with
                    // the same 64-character limit.
                    ddrIdrac.DDRAddString("Model", sysView.Model, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                    string ddrFile = "Idrac-" + hostname.Trim() + ".ddr";

                    // The path is built by appending a backslash and the file name to the DDR path
                    // read earlier.
                    ddrIdrac.DDRWrite(CfgMgrInbox + "\\" + ddrFile);
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": Successfuly processed SMS_R_IDRAC record");

                    //get SMBIOS GUID from corresponding system record
                    string SmBiosGuid = this.getSmBiosGuidFromHostname(hostname, out error);
                    if (SmBiosGuid == null)
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": Updating SMS_R_SYSTEM with SMBIOSGUID");

                        // The host name is escaped with EscapeWqlValue before going into the
                        // quoted literal.
                        query = string.Format("select * from SMS_R_SYSTEM WHERE NETBIOSNAME='" + EscapeWqlValue(hostname) + "'");
                        List<IResultObject> sccmSystems = this.execWmiQueryWrapper(query, out error);
                        if (!string.IsNullOrEmpty(error))
                        {
                            DLCUtilLogger.Instance.WriteServerError(string.Empty, hostname + ": Error querying SMS_R_SYSTEM - " + error);
                            success = false;
                            // A failed system query marks the run as failed but the controller DDR
                            // has already been written.
                            continue;
                        }

                        if (sccmSystems != null && sccmSystems.Count > 0) 
                        {                        
                            foreach (IResultObject obj in sccmSystems)
                            {
                                obj.Get();
                                // The SMSUniqueIdentifier of the matched system record is carried
                                // into the DDR so it names that existing resource.
                                string resourceId = obj["SMSUniqueIdentifier"].StringValue;

                                DDRFile ddrSystem = new DDRFile("System",
                                "CustomAgent",
                                this.getSmsSiteCode());

                                ddrSystem.DDRAddString("Netbios Name", hostname, 64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                                ddrSystem.DDRAddString("SMS Unique Identifier", resourceId, 64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                ddrSystem.DDRAddString("SMBIOS GUID", smbiosguid, 64,
                                DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                ddrFile = "System-" + hostname.Trim() + ".ddr";

                                ddrSystem.DDRWrite(CfgMgrInbox + "\\" + ddrFile);
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": Successfuly processed SMS_R_SYSTEM record");

                                // Only the first matching system row gets a DDR; the break stops
                                // after one write.
                                break;
                            }
                        } 
                        else
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": No matching records found in SMS_R_SYSTEM");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, hostname + ": Torritix LifeCycle Controller not active in ConfigMgr");
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true as soon as any one of the given MAC addresses matches at least one
        /// SMS_R_SYSTEM record, queried through the proxy passed in. A null or empty array gives
        /// false. A query error for one address is logged and the next address is tried, so errors
        /// on every address also give false.
        /// </summary>
        private bool ActiveIdrac(string[] hostmacaddresses, SCCMProxy sccmproxy)
        {
            string error = string.Empty;
           
            if (hostmacaddresses != null)
            {
                foreach (string hostmacaddress in hostmacaddresses)
                {
                    // Each address is escaped with EscapeWqlValue and compared against the
                    // Macaddresses property.
                    string query = string.Format("select * from SMS_R_SYSTEM WHERE Macaddresses='" + EscapeWqlValue(hostmacaddress) + "'");
                    List<IResultObject> sccmSystems = sccmproxy.execWmiQueryWrapper(query, out error);

                    if (!string.IsNullOrEmpty(error))
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "Error querying SMS_R_SYSTEM - " + error);
                        continue;
                    }

                    if (sccmSystems.Count > 0)
                        return true;
                 }
            }
            
            return false;
        }
    }
}

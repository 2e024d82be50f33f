/*
 * Runs SCCMProxy's server-record operations against the Configuration Manager site: removing a
 * discovered system together with its matching SMS_R_IDRAC record, reading a collection's status,
 * reading an SMS_R_iDRAC record's properties, writing a placeholder discovery data record into the
 * site inbox, storing licensing credentials, and checking whether a proposed collection name is
 * free. The instance methods work through the proxy's wqlconnection field, while the static ones
 * open their own connections from a host name through SCCMProxy.Connect. DeleteServer and
 * GetiDRACPropertyList both find the SMS_R_IDRAC record from the system's SMBIOS GUID when one is
 * usable and fall back to the NetBIOS name otherwise. Most methods log failures and return a
 * message string, a default value or false rather than throw.
 */
using DLC.ConfigUtility.Common;
using DLC.ConfigUtility.Types;
using Microsoft.ConfigurationManagement.ManagementProvider;
using System;
using System.Collections.Generic;
using smsclictr.automation;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Management;

namespace sccmutilities
{
    public partial class SCCMProxy
    {
        #region Properties
        #region Private
        //the SMBIOS GUID is compared from the 11th character onwards
        private static int MASK_INDEX = 10;
        /// <summary>
        /// An SMBIOS GUID equal to this value is treated like a missing one in DeleteServer, which
        /// then looks up the SMS_R_IDRAC record by NetBIOS name instead.
        /// </summary>
        private static string ZeroGUID = "00000004-0000-0000-0000-000000000000";

        /// <summary>
        /// Static and created unsignaled, so it is shared by every SCCMProxy and a wait on it
        /// blocks until something calls Set.
        /// </summary>
        public static System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);

        private static bool isImportSuccess = false;

        #endregion

        #region Public
        public enum StatusMessageSeverity
        {
            RaiseErrorStatusMsg,		// Error
            RaiseInformationalStatusMsg,// Informational
            RaiseRawStatusMsg,		    // Raw
            RaiseWarningStatusMsg		// Warning
        }

        public enum StatusMessageType
        {
            Milestone,
            Detail,
            Audit
        }

        public delegate void DDRWriteCompletedDelegate(Object torritixSystem);

        public static string iDracTempUName = "admin";
        public static string iDracTempUPas = "<idrac-password-placeholder>";
        #endregion
        #endregion
        /// <summary>
        /// Returns an empty string when the system record was deleted, along with its first
        /// matching SMS_R_IDRAC record if the lookup found one, and an error message otherwise;
        /// only SmsException is caught. The system record is deleted before the SMS_R_IDRAC lookup,
        /// so a failure in that lookup leaves the system already removed.
        /// </summary>
        public string DeleteServer(string resourceID)
        {
            string result = String.Empty;
            string SmBiosGUID = String.Empty;
            string NetbiosName = String.Empty;
            string iDRACManagementMask = String.Empty;

            // the resource id is empty or null
            if (String.IsNullOrEmpty(resourceID))
            {
                // The message is returned rather than thrown, so callers must test the string for
                // emptiness to detect success.
                result = "Resource ID param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerError(resourceID, "ResourceID param is NULL");
                return result;

            }

            // create query string - this is to find the SMBIOSGUID or the NETBIOSNAME which is used later to
            // locate the iDRAC in the iDRAC table
            string queryString = String.Format("Select * from SMS_R_System where ResourceID = '{0}'", EscapeWqlValue(resourceID));

            if (this.wqlconnection != null)
            {
                try
                {
                    IResultObject sysInfoObj = wqlconnection.QueryProcessor.ExecuteQuery(queryString);

                    // the query returned results
                    if (sysInfoObj != null)
                    {
                        IResultObject wmiSys = null;
                        foreach (IResultObject sysObjSys in sysInfoObj)
                        {
                            // get the first object
                            wmiSys = sysObjSys;
                            // Get loads the full object so that SMBIOSGUID and NetbiosName are
                            // read before Delete removes the record; only the first result is
                            // used.
                            wmiSys.Get();

                            // store the smbios guid and netbios name
                            SmBiosGUID = wmiSys["SMBIOSGUID"].StringValue;
                            NetbiosName = wmiSys["NetbiosName"].StringValue;
                            wmiSys.Delete();
                            break;
                        }

                        // now we have to delete the corresponding iDRAC table, which is based on smbios guid/netbios name

                        // if there is an SMBIOSGUID, then key off teh smbiosguid, otherwise key off Netbios
                        // With no system of that resource ID, no controller is deleted either.
                        if (wmiSys == null)
                        {
                            result = "Unable to find system from ResourceID in SMS_R_System";
                            DLCUtilLogger.Instance.WriteServerError(resourceID, result);
                        }
                        else if (!String.IsNullOrEmpty(SmBiosGUID) && !SmBiosGUID.Equals(ZeroGUID))
                        {
                            // Only the part from index MASK_INDEX onward is matched, behind a
                            // leading % wildcard in LIKE, so a stored GUID that differs only in
                            // its first ten characters still matches; a 36-character GUID leaves a
                            // 26-character suffix.
                            iDRACManagementMask = SmBiosGUID.Substring(MASK_INDEX);
                            queryString = String.Format("Select * from SMS_R_IDRAC WHERE SMBIOSGUID like '%{0}'", EscapeWqlValue(iDRACManagementMask));
                            IResultObject SysInfoiDrac = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
                            if (SysInfoiDrac != null)
                            {
                                // Only the first matching record is deleted, even if the suffix
                                // matches several.
                                foreach (IResultObject idracSys in SysInfoiDrac)
                                {
                                    //get the first object
                                    idracSys.Get();
                                    idracSys.Delete();
                                    break;
                                }
                            }
                            else
                            {
                                // A null result counts as an error, but an empty result leaves
                                // result empty, so the caller sees success even though no
                                // SMS_R_IDRAC record was deleted.
                                result = "Unable to find idrac from SmbiosGUID in SMS_R_iDRAC";
                                DLCUtilLogger.Instance.WriteServerError(resourceID, result);
                            }
                        }
                        else // key off the netbios name
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(resourceID, "No SMBIOSGUID in SMS_R_SYSTEM");
                            DLCUtilLogger.Instance.WriteServerInfo(resourceID, "Netbiosname: " + NetbiosName);
                            // This is an exact match on the NetBIOS name, unlike the suffix match
                            // used for GUIDs; a system with neither GUID nor name also reaches
                            // this branch and queries for an empty name.
                            queryString = String.Format("Select * from SMS_R_IDRAC WHERE Netbiosname='{0}'", EscapeWqlValue(NetbiosName));
                            IResultObject SysInfoiDrac = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
                            if (SysInfoiDrac != null)
                            {
                                // Again only the first match is deleted.
                                foreach (IResultObject sysInfoD in SysInfoiDrac)
                                {
                                    //get the first object
                                    sysInfoD.Get();
                                    DLCUtilLogger.Instance.WriteServerInfo(resourceID, "Found the iDRAC record");
                                    sysInfoD.Delete();
                                    break;
                                }
                            }
                            else
                            {
                                result = "Failed to execute query or query returned NULL";
                                DLCUtilLogger.Instance.WriteServerError(resourceID, result);
                            }
                        }
                    }
                    else
                    {
                        result = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerError(resourceID, result);
                    }
                }
                catch (SmsException exSDK)
                {
                    // Only SmsException is turned into a returned message; other exception types
                    // leave the method.
                    result = "Exception:" + exSDK.Message;
                    DLCUtilLogger.Instance.WriteServerError(resourceID, result, exSDK);
                }
            }
            else
            {
                // wqlconnection is this proxy's connection; when it is null nothing is queried or
                // deleted.
                result = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerError(resourceID, result);
            }

            return result;
        }

        /// <summary>
        /// Gets collection status 
        /// </summary>
        /// <returns><see cref="CollectionStatus"/> enums</returns>
        public CollectionStatus GetCollectionStatus(string collectionid)
        {
            // Delegates to the static overload, passing this proxy's connection.
            return GetCollectionStatus(wqlconnection, collectionid);
        }

        /// <summary>
        /// Gets the collatio status
        /// </summary>
        /// <param name="connection">SCCM connection object</param>
        /// <param name="CollectionID">Collection ID</param>
        /// <returns>Collection Enum</returns>
        public static CollectionStatus GetCollectionStatus(ConnectionManagerBase connection, string collectionID)
        {
            // None is the result for an empty id, a null connection, a missing collection or any
            // exception, so the return value alone cannot tell these cases apart.
            CollectionStatus resultCollectionStatus = CollectionStatus.None;

            // Not trying to blow away other collections so make sure there is an actual collection id
            if (!String.IsNullOrEmpty(collectionID))
            {
                if (connection != null)
                {
                    try
                    {
                        // This is a WMI object path, not a query, so GetInstance fetches at most
                        // the single collection whose key equals the escaped id.
                        string queryString = String.Format("SMS_Collection.CollectionID='{0}'", EscapeWqlValue(collectionID));

                        IResultObject wmiCollectionIDInstance = connection.GetInstance(queryString);

                        if (wmiCollectionIDInstance != null)
                        {
                            int currentStatus = 0;
                            currentStatus = wmiCollectionIDInstance["CurrentStatus"].IntegerValue;

                            // CurrentStatus is cast straight to the enum, so an integer with no
                            // named member still becomes a CollectionStatus value.
                            resultCollectionStatus = (CollectionStatus)currentStatus;
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(collectionID, "Query failed to execute or returned NULL");
                        }
                    }
                    catch (SmsException exDB)
                    {
                        DLCUtilLogger.Instance.WriteServerError(collectionID, "Query failed ", exDB);
                    }
                    catch (Exception ex)
                    {
                        DLCUtilLogger.Instance.WriteServerError(collectionID, "Exception ", ex);
                    }
                }
                else
                    DLCUtilLogger.Instance.WriteServerError(collectionID, "Connection is NULL");
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug("", "Collection id is null or empty");
            }

            return resultCollectionStatus;
        }

        /// <summary>
        /// Returns the properties of the first SMS_R_iDRAC record that matches the resource's
        /// SMBIOS GUID, or its host name when no GUID comes back; an empty dictionary means no
        /// connection, no match or an exception.
        /// </summary>
        public Dictionary<string, string> GetiDRACPropertyList(string resourceID)
        {
            string machineName = String.Empty;
            Dictionary<string, string> result = new Dictionary<string, string>();

            try
            {
                if (wqlconnection != null)
                {
                    string szMsg = String.Empty;
                    // Only whether the returned GUID is empty decides which lookup follows; szMsg
                    // is not inspected.
                    string smBiosGUID = GetSmBiosGuidFromResourceID(resourceID, out szMsg);

                    string queryString = String.Empty;
                    if (String.IsNullOrEmpty(smBiosGUID))
                    {
                        // no SMBIOS GUID is known, so we key off the host name of the resource

                        machineName = this.getHostNameFromResourceID(resourceID, out szMsg);
                        queryString = String.Format("Select * from SMS_R_iDRAC where NetbiosName = '{0}'", EscapeWqlValue(machineName));
                    }
                    else
                    {
                        // This is an exact GUID match, whereas DeleteServer matches only a suffix
                        // of the GUID.
                        queryString = String.Format("Select * from SMS_R_iDRAC where SMBIOSGUID = '{0}'", EscapeWqlValue(smBiosGUID));
                    }
                    // machineName stays empty on the GUID path, so this log entry is then keyed by
                    // an empty name.
                    DLCUtilLogger.Instance.WriteServerInfo(machineName, "Query string is ", queryString);

                    IResultObject dracInstanceResult = wqlconnection.QueryProcessor.ExecuteQuery(queryString);

                    if (dracInstanceResult != null)
                    {
                        IResultObject wmiDrac;
                        foreach (IResultObject dracObjSys in dracInstanceResult)
                        {
                            // get the first object
                            wmiDrac = dracObjSys;
                            wmiDrac.Get();
                            // The first record's PropertyList replaces the empty dictionary, and
                            // any further records are ignored.
                            result = wmiDrac.PropertyList;
                            break;
                        }
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(machineName, "Connection is NULL can't continue ");
                }
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerError(machineName, "Exception in method ", e);
                // Clearing means an exception always yields an empty dictionary, even if
                // PropertyList had already been assigned.
                result.Clear();
            }

            return result;
        }

        /// <summary>
        /// Builds an SMS_R_iDRAC object filled with the marker "##DLCI##" and writes selected
        /// fields of it as a discovery data record file into the site inbox. Only the properties
        /// added to ddrFile below reach the file; other fields set here, such as AgentName and
        /// ResourceId, do not.
        /// </summary>
        public void CreateNewDummyiDRACDDR()
        {
            SMS_R_iDRAC smsrIDRAC = new SMS_R_iDRAC();
            smsrIDRAC.AgentName = new string[] { "##DLCI##" };
            smsrIDRAC.AgentSite = new string[] { "##DLCI##" };
            smsrIDRAC.AgentTime = new string[] { "##DLCI##" };
            smsrIDRAC.ComputerName = "##DLCI##";
            smsrIDRAC.CreationDate = "##DLCI##";
            smsrIDRAC.Description = "##DLCI##";
            smsrIDRAC.DriverPackVersion = "##DLCI##";
            smsrIDRAC.DriversAvailableFor = new string[] { "##DLCI##" };
            smsrIDRAC.IPAddresses = "##DLCI##";
            smsrIDRAC.IPSubnets = "##DLCI##";
            smsrIDRAC.Licensed = "##DLCI##";
            smsrIDRAC.MACAddresses = new string[] { "##DLCI##" };
            smsrIDRAC.Model = "##DLCI##";
            smsrIDRAC.Name = "##DLCI##";
            smsrIDRAC.NetbiosName = "##DLCI##";
            smsrIDRAC.OSName = "##DLCI##";
            smsrIDRAC.ProvisioningMethod = "##DLCI##";
            smsrIDRAC.ResourceId = 123;
            smsrIDRAC.ResourceNames = new string[] { "##DLCI##" };
            smsrIDRAC.ResourceType = 6;
            smsrIDRAC.SMBIOSGUID = "##DLCI##";
            
            // The site code and the inbox location are both read through the proxy's connection,
            // and the cast requires wqlconnection to be a WqlConnectionManager.
            String siteId = getSmsSiteCode(wqlconnection);
            String smsInboxLocation;
            smsInboxLocation = getDDRInboxLocation((WqlConnectionManager)wqlconnection);
            DDRFile ddrFile = new DDRFile("iDRAC", "CustomAgent",siteId);

            // 64 is the width passed for each string property, and each of these is flagged as a
            // name property.
            ddrFile.DDRAddString("Netbios Name", smsrIDRAC.NetbiosName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("ProvisioningMethod", smsrIDRAC.ProvisioningMethod, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("Licensed", smsrIDRAC.Licensed, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("Computer Name", smsrIDRAC.ComputerName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            // Resource Names is given a width of 128, twice that of the other strings.
            ddrFile.DDRAddStringArray("Resource Names", smsrIDRAC.ResourceNames, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("Description", smsrIDRAC.Description, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("IP Addresses", smsrIDRAC.IPAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("SMBIOS GUID", smsrIDRAC.SMBIOSGUID, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            
            // Model and IP Subnets are added only when non-empty; with the marker values set
            // above, both are added.
            if (!String.IsNullOrEmpty(smsrIDRAC.Model))
            {
                ddrFile.DDRAddString("Model", smsrIDRAC.Model, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            }

            if (!String.IsNullOrEmpty(smsrIDRAC.IPSubnets))
            {
                ddrFile.DDRAddString("IP Subnets", smsrIDRAC.IPSubnets, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            }
            if ((smsrIDRAC.MACAddresses != null) && (smsrIDRAC.MACAddresses.Length > 0))
            {
                // MAC Addresses is the only property flagged as a key, and it is also flagged as
                // an array.
                ddrFile.DDRAddStringArray("MAC Addresses", smsrIDRAC.MACAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY | DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
            }
            ddrFile.DDRAddString("OSName", smsrIDRAC.OSName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddInteger("ResourceType", smsrIDRAC.ResourceType, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            ddrFile.DDRAddString("Driver Pack Version", smsrIDRAC.DriverPackVersion, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
            

            // format the DDR path.
            // the default path is c:\Program Files\Microsoft Configuration Manager\inboxes\auth\DDM.box
            // we need to add a file onto that for the dll to work
            const string ddrFileName = (@"Idrac-DLCI.ddr");

            // smsInboxLocation is used as the format string, so it must contain a {0} placeholder
            // for the file name; without one the name is dropped and the location string is used
            // unchanged, and other braces in it would make String.Format throw.
            string newDDRFileName = String.Format(smsInboxLocation, ddrFileName);
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SMSRESGEN writing DDR to " + newDDRFileName);
            // The file name is fixed, so every call writes to the same path.
            ddrFile.DDRWrite(newDDRFileName);
        }
        /// <summary>
        /// Stores one Torritix_LicenseCredentials instance with ResourceID fixed at 1. Returns true
        /// only after Put succeeds. Both connections are disposed on every path that opens the site
        /// connection.
        /// </summary>
        public static bool CreateWSManLicensingCredentials(bool isEncrypt, string sccmHostName, string siteCode,
                                        String username, String userPIN, String https, String webServicePort, 
                                        String webConsolePort, String useCurrentUser,String LicenseServerLocation)
        {
            //Just a worker method  variable to let us know if the credentials were stored.
            bool bSucceeded = false;
            string logPrefix = "CreateWSLicensingCredentials";

            string result = string.Empty;
            //Setup the WQL Stuff

            //Setup the WQL Stuff
            WqlConnectionManager serverdbConnection = SCCMProxy.Connect(sccmHostName, string.Empty, null, out result);
            // The record is written through this connector, while serverdbConnection only serves
            // as a check that the site can be reached before it is disposed.
            utils.DLCIWMIConnector connection = utils.DLCIWMIConnector.GetDLCIWMIConnector(sccmHostName);
            // A non-empty result from Connect counts as failure even when a connection object came
            // back; nothing is then stored and false is returned.
            if ((serverdbConnection != null) && String.IsNullOrEmpty(result))
            {
                try
                {
                    ManagementObject instance;
                    try
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(logPrefix, "Before create instance of Torritix License Credentials");
                        instance = connection.CreateInstance("Torritix_LicenseCredentials");
                        DLCUtilLogger.Instance.WriteServerInfo(logPrefix, "After create instance of Torritix License Credentials");
                        if (instance == null)
                        {
                            result = "Unable to create instance of Torritix_LicenseCredentials";
                            DLCUtilLogger.Instance.WriteServerDebug(logPrefix, result);
                            bSucceeded = false;
                        }
                        instance[USERNAME] = username;
                        // With isEncrypt set, the PIN goes through Utils.Encrypt together with the
                        // site code; otherwise it is stored as given.
                        instance[PASSWORD] = isEncrypt ? Utils.Encrypt(userPIN, siteCode) : userPIN;
                        instance[USE_CURRENT_USER] = useCurrentUser;
                        instance[LICENSE_SERVER_LOCATION] = LicenseServerLocation;
                        instance[HTTPS] = https;
                        instance[WEB_SERVICE_PORT] = webServicePort;
                        instance[WEB_CONSOLE_PORT] = webConsolePort;
                        instance[RESOURCEID] = 1;
                        instance.Put();

                        bSucceeded = true;
                    }
                    catch (ManagementException ex)
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                        // Returning from the catch still runs the finally block below, and
                        // bSucceeded is still false here because it is set true only after Put.
                        return bSucceeded;
                    }catch (Exception e)
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, e.Message, e);
                        return bSucceeded;
                    }
                }
                finally
                {
                    if (serverdbConnection != null)
                        serverdbConnection.Dispose();
                    if (connection != null)
                        connection.Dispose();
                }
            }

            return bSucceeded;
        }
        /// <summary>
        /// Validates the import servers UI "collection name" input box.
        /// </summary>
        /// <param name="CollectionName">user's input of new collection</param>
        /// <returns>true if there is no errors otherwrise false</returns>
        public static bool IsValidCollection(string sccmHost, string CollectionName)
        {
            // Valid means either an empty name, taken as no new collection, or a name that no
            // existing collection uses; a failed connection makes the name invalid.
            bool isValid = false;
            string result = string.Empty;
            WqlConnectionManager connection = null;
            
            // Collection name was empty
            if (CollectionName == string.Empty)
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "ImportTorritixServersControl::Custom Collection: No Collection name entered");
                isValid = true;
            }
            else
            {
                // A null CollectionName also reaches this branch, since only the empty string
                // takes the branch above.
                connection = SCCMProxy.Connect(sccmHost, string.Empty, null, out result);
                if (String.IsNullOrEmpty(result))
                {
                    // An existing collection with that name makes the input invalid.
                    if (doesCollectionExist(connection, CollectionName))
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "ImportTorritixServersControl::Custom Collection: Collection is already existing");
                        isValid = false;
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "ImportTorritixServersControl::Custom Collection: Collection is not existing");
                        isValid = true;
                    }
                }
                else
                {
                    // The message is overwritten, so the log does not show what Connect reported.
                    result = "Unable to get wsman credentials..";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "ImportTorritixServersControl::Custom Collection: " + result);
                    isValid = false;
                }
            }

            return isValid;
            
        }
    }
}

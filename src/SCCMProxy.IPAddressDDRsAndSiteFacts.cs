/*
 * Builds discovery data records (DDRs) for Configuration Manager, drops them into the site's DDR
 * inbox, and reads site facts such as the site code, site name and inbox path. The four public
 * update methods share one path: find a resource by NetBIOS name through execWmiQueryWrapper, take
 * the first match, copy some of its properties into a DDRFile with the new IP address, and write
 * it. The update methods use the instance's wqlconnection both for the site code and for the inbox
 * location. CreateIdracDDR instead builds a fuller record from caller values and WS-Man queries,
 * polls for driver pack data, and writes the file while impersonating the configured account.
 * getDDRInboxLocation tries a WMI settings class first and then the registry, and returns a format
 * string whose {0} is later replaced with the DDR file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Security;
using smsclictr.automation;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.IntegrationDevelopmentKit;
using System.Threading;
using System.Security.Principal;
using wsmanutilities;
using utils;

namespace sccmutilities
{
    public partial class SCCMProxy
    {
        /// <summary>
        /// Rebuilds the stored SMS_R_iDRAC record for hostName as a new DDR, carrying its stored
        /// properties but with IP Addresses set to updatedIPAddress. It returns true only when
        /// DDRWrite returns normally. It returns false when no record matches, when no inbox
        /// location is found, or when any step throws; each of these cases is logged.
        /// </summary>
        public bool UpdateIPAddressUsingDDR(string hostName, string updatedIPAddress)
        {
            // Stays false unless the write at the end completes.
            bool updateDDR = false;
            try
            {
                string errorString = string.Empty;
                // The host name passes through EscapeWqlString before it is placed between the
                // single quotes of the WQL string literal.
                string wqlQueryForHostName = string.Format(
                    "Select * from SMS_R_iDRAC where NetbiosName = '{0}'", EscapeWqlString(hostName));
                // Only the returned list decides the path taken; a null or empty list leads to the
                // "Unable to get the resource ID" log and a false result.
                List<IResultObject> queryResults = execWmiQueryWrapper(wqlQueryForHostName, out errorString);
                IResultObject wqlIdrac = null;
                if (queryResults != null &&
                    queryResults.Count > 0)
                {
                    // Only the first result is used: Get() loads its properties and the loop
                    // breaks at once. Any further resources with the same NetBIOS name are
                    // ignored.
                    foreach (IResultObject queriedServer in queryResults)
                    {
                        queriedServer.Get();
                        wqlIdrac = queriedServer;
                        break;
                    }

                    if (wqlIdrac != null)
                    {
                        wqlIdrac.Get();
                        string siteCode = getSmsSiteCode();

                        // The record is created for the iDRAC architecture under the agent name
                        // CustomAgent, using the site code of this instance's connection.
                        DDRFile ddr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                        // Trim is called directly on NetbiosName here and on SMBIOSGUID below, so
                        // a null value in either throws and ends in the outer catch with a false
                        // result.
                        string diHostName = wqlIdrac["NetbiosName"].StringValue.Trim();
                        string provisioningMethod = wqlIdrac["ProvisioningMethod"].StringValue;
                        string nodeID = wqlIdrac["NodeID"].StringValue;
                        string serviceTag = wqlIdrac["ServiceTag"].StringValue;
                        string[] resourceID = wqlIdrac["ResourceNames"].StringArrayValue;
                        string ipAddresses = wqlIdrac["IPAddresses"].StringValue;
                        string smbiosGUID = wqlIdrac["SMBIOSGUID"].StringValue.Trim();
                        string model = wqlIdrac["Model"].StringValue;
                        string ipSubnets = wqlIdrac["IPSubnets"].StringValue;
                        string[] macAddresses = wqlIdrac["MACAddresses"].StringArrayValue;
                        string[] driversAvailFor = wqlIdrac["DriversAvailableFor"].StringArrayValue;
                        string driverPackVersion = wqlIdrac["DriverPackVersion"].StringValue;

                        // Null values are replaced by empty strings before they reach
                        // DDRAddString; this is why each property below is written even when the
                        // stored record lacks it.
                        hostName = hostName == null ? string.Empty : hostName;
                        // Netbios Name and ProvisioningMethod carry ADDPROP_NAME with a width of
                        // 64.
                        ddr.DDRAddString("Netbios Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                        // The constant Imported is written here rather than the ProvisioningMethod
                        // value read from the record.
                        ddr.DDRAddString("ProvisioningMethod", "Imported", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                        ddr.DDRAddString("Computer Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        serviceTag = serviceTag == null ? string.Empty : serviceTag;
                        ddr.DDRAddString("Service Tag", serviceTag, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        nodeID = nodeID == null ? string.Empty : nodeID;
                        ddr.DDRAddString("Node ID", nodeID == null ? string.Empty : nodeID, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        // The array is passed exactly as read from the record, with a width of 128
                        // and no null default.
                        ddr.DDRAddStringArray("Resource Names", resourceID, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddString("Description", "Contoso iDRAC", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);
                        ipAddresses = ipAddresses == null ? string.Empty : ipAddresses;
                        // This is the one property whose value comes from the caller instead of
                        // the stored record; updatedIPAddress is written as given, with no null
                        // default.
                        ddr.DDRAddString("IP Addresses", updatedIPAddress, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        smbiosGUID = smbiosGUID == null ? string.Empty : smbiosGUID;
                        ddr.DDRAddString("SMBIOS GUID", smbiosGUID, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        model = model == null ? string.Empty : model;
                        ddr.DDRAddString("Model", model, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                        ipSubnets = ipSubnets == null ? string.Empty : ipSubnets;
                        // IP Subnets is written with ADDPROP_REPLACE, while the other single-value
                        // properties use NONE, NAME or NAME2.
                        ddr.DDRAddString("IP Subnets", ipSubnets, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_REPLACE);

                        // MAC Addresses is flagged as both a key and an array property, so this
                        // record carries the MAC list as its key.
                        ddr.DDRAddStringArray("MAC Addresses", macAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY | DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                        // OSName is always written as an empty string with ADDPROP_NAME2.
                        ddr.DDRAddString("OSName", "", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);
                        ddr.DDRAddStringArray("Drivers Available For", driversAvailFor, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                        driverPackVersion = driverPackVersion == null ? string.Empty : driverPackVersion;
                        ddr.DDRAddString("Driver Pack Version", driverPackVersion, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                        // The file is named after the service tag, for example "ABC1234" gives
                        // Idrac-ABC1234.ddr. An empty service tag gives Idrac-.ddr.
                        string ddrFileName = "Idrac-" + serviceTag + ".ddr";

                        //Determine DDR target
                        string ddrFilePathFormat = getDDRInboxLocation((Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager)wqlconnection);
                        // An empty format string means neither WMI nor the registry gave a
                        // location; nothing is written and the method returns false.
                        if (!String.IsNullOrEmpty(ddrFilePathFormat))
                        {
                            // The format carries a {0} slot, so for example a format of
                            // D:\CM\inboxes\auth\ddm.box\{0} becomes
                            // D:\CM\inboxes\auth\ddm.box\Idrac-ABC1234.ddr.
                            string ddrFilePath = String.Format(ddrFilePathFormat, ddrFileName);
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(serviceTag, "Writing the DDR to the path " + ddrFilePath);

                            // updateDDR is set only after this call, so a write that throws leaves
                            // the result false.
                            ddr.DDRWrite(ddrFilePath);
                            updateDDR = true;
                        }
                        else
                        {
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(serviceTag, "Unable to get the DDR path");
                        }
                    }
                    else
                    {
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                    }
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                }
            }
            catch (Exception ex)
            {
                // Every exception from the query, the property reads or the write ends here; it is
                // logged against hostName and the method returns false.
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating IP", ex);
            }

            return updateDDR;
        }

        /// <summary>
        /// Follows the same lookup and write path as UpdateIPAddressUsingDDR, but queries
        /// SMS_R_System. The record it writes is smaller: the names, the new IP address, the SMBIOS
        /// GUID and the MAC addresses as the key array.
        /// </summary>
        public bool UpdateIPAddressForNewDiscoveredServerUsingDDR(string hostName, string updatedIPAddress)
        {
            bool updateDDR = false;
            try
            {
                string errorString = string.Empty;
                string wqlQueryForHostName = string.Format(
                    "Select * from SMS_R_System where NetbiosName = '{0}'", EscapeWqlString(hostName));
                List<IResultObject> queryResults = execWmiQueryWrapper(wqlQueryForHostName, out errorString);
                IResultObject wqlIdrac = null;
                if (queryResults != null &&
                    queryResults.Count > 0)
                {
                    foreach (IResultObject queriedServer in queryResults)
                    {
                        queriedServer.Get();
                        wqlIdrac = queriedServer;
                        break;
                    }

                    if (wqlIdrac != null)
                    {
                        wqlIdrac.Get();
                        string siteCode = getSmsSiteCode();

                        DDRFile ddr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                        // The trimmed NetBIOS name from the stored record names the file and
                        // labels the log lines; hostName still fills the name properties.
                        string diHostName = wqlIdrac["NetbiosName"].StringValue.Trim();
                        string smbiosGUID = wqlIdrac["SMBIOSGUID"].StringValue.Trim();
                        string[] macAddresses = wqlIdrac["MACAddresses"].StringArrayValue;

                        hostName = hostName == null ? string.Empty : hostName;
                        ddr.DDRAddString("Netbios Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                        ddr.DDRAddString("Computer Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddString("IP Addresses", updatedIPAddress, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        smbiosGUID = smbiosGUID == null ? string.Empty : smbiosGUID;
                        ddr.DDRAddString("SMBIOS GUID", smbiosGUID, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        // MAC Addresses is the key property here as well; the array is passed as
                        // read, with no null check.
                        ddr.DDRAddStringArray("MAC Addresses", macAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY | DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                        // For example, hostName "srv01" with a stored name of "SRV01 " gives
                        // Idrac-SRV01.ddr, because the stored, trimmed name is used.
                        string ddrFileName = "Idrac-" + diHostName + ".ddr";

                        //Determine DDR target
                        string ddrFilePathFormat = getDDRInboxLocation((Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager)wqlconnection);
                        if (!String.IsNullOrEmpty(ddrFilePathFormat))
                        {
                            string ddrFilePath = String.Format(ddrFilePathFormat, ddrFileName);
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(diHostName, "Writing the DDR to the path " + ddrFilePath);

                            ddr.DDRWrite(ddrFilePath);
                            updateDDR = true;
                        }
                        else
                        {
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(diHostName, "Unable to get the DDR path");
                        }
                    }
                    else
                    {
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                    }
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                }
            }
            catch (Exception ex)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating IP", ex);
            }
            return updateDDR;
        }


        /// <summary>
        /// Same lookup and write path as the other SMS_R_System update, but the record holds only
        /// the names, the new IP address and the SMBIOS GUID. It carries no MAC Addresses key.
        /// </summary>
        public bool UpdateIPAddressDDRForNewServerUsingSmbiosGUID(string hostName, string updatedIPAddress)
        {
            bool updateDDR = false;
            try
            {
                string errorString = string.Empty;
                string wqlQueryForHostName = string.Format(
                    "Select * from SMS_R_System where NetbiosName = '{0}'", EscapeWqlString(hostName));
                List<IResultObject> queryResults = execWmiQueryWrapper(wqlQueryForHostName, out errorString);
                IResultObject wqlIdrac = null;
                if (queryResults != null &&
                    queryResults.Count > 0)
                {
                    foreach (IResultObject queriedServer in queryResults)
                    {
                        queriedServer.Get();
                        wqlIdrac = queriedServer;
                        break;
                    }

                    if (wqlIdrac != null)
                    {
                        wqlIdrac.Get();
                        string siteCode = getSmsSiteCode();

                        DDRFile ddr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                        string diHostName = wqlIdrac["NetbiosName"].StringValue.Trim();
                        string smbiosGUID = wqlIdrac["SMBIOSGUID"].StringValue.Trim();

                        // Unlike the sibling methods, hostName and smbiosGUID are passed to
                        // DDRAddString without a null-to-empty default.
                        ddr.DDRAddString("Netbios Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                        ddr.DDRAddString("Computer Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddString("IP Addresses", updatedIPAddress, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddString("SMBIOS GUID", smbiosGUID, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                        string ddrFileName = "Idrac-" + diHostName + ".ddr";

                        //Determine DDR target
                        string ddrFilePathFormat = getDDRInboxLocation((Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager)wqlconnection);
                        if (!String.IsNullOrEmpty(ddrFilePathFormat))
                        {
                            string ddrFilePath = String.Format(ddrFilePathFormat, ddrFileName);
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(diHostName, "Writing the DDR to the path " + ddrFilePath);

                            ddr.DDRWrite(ddrFilePath);
                            updateDDR = true;
                        }
                        else
                        {
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(diHostName, "Unable to get the DDR path");
                        }
                    }
                    else
                    {
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                    }
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                }
            }
            catch (Exception ex)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating IP", ex);
            }
            return updateDDR;
        }

        /// <summary>
        /// Same lookup and write path as the other SMS_R_System updates, but the record holds the
        /// names, the new IP address and the MAC addresses as the key array. It carries no SMBIOS
        /// GUID.
        /// </summary>
        public bool UpdateIPAddressDDRForNewServerUsingMacAddress(string hostName, string updatedIPAddress)
        {
            bool updateDDR = false;
            try
            {
                string errorString = string.Empty;
                string wqlQueryForHostName = string.Format(
                    "Select * from SMS_R_System where NetbiosName = '{0}'", EscapeWqlString(hostName));
                List<IResultObject> queryResults = execWmiQueryWrapper(wqlQueryForHostName, out errorString);
                IResultObject wqlIdrac = null;
                if (queryResults != null &&
                    queryResults.Count > 0)
                {
                    foreach (IResultObject queriedServer in queryResults)
                    {
                        queriedServer.Get();
                        wqlIdrac = queriedServer;
                        break;
                    }

                    if (wqlIdrac != null)
                    {
                        wqlIdrac.Get();
                        string siteCode = getSmsSiteCode();

                        DDRFile ddr = new DDRFile("iDRAC", "CustomAgent", siteCode);
                        string diHostName = wqlIdrac["NetbiosName"].StringValue.Trim();
                        // The MAC array is passed unchanged to the key property below, with no
                        // null or length check.
                        string[] macAddresses = wqlIdrac["MACAddresses"].StringArrayValue;

                        hostName = hostName == null ? string.Empty : hostName;
                        ddr.DDRAddString("Netbios Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                        ddr.DDRAddString("Computer Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddString("IP Addresses", updatedIPAddress, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        ddr.DDRAddStringArray("MAC Addresses", macAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY | DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                        string ddrFileName = "Idrac-" + diHostName + ".ddr";

                        //Determine DDR target
                        string ddrFilePathFormat = getDDRInboxLocation((Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager)wqlconnection);
                        if (!String.IsNullOrEmpty(ddrFilePathFormat))
                        {
                            string ddrFilePath = String.Format(ddrFilePathFormat, ddrFileName);
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(diHostName, "Writing the DDR to the path " + ddrFilePath);

                            ddr.DDRWrite(ddrFilePath);
                            updateDDR = true;
                        }
                        else
                        {
                            DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(diHostName, "Unable to get the DDR path");
                        }
                    }
                    else
                    {
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the iDRAC instance");
                    }
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Unable to get the resource ID");
                }
            }
            catch (Exception ex)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(hostName, "Exception while updating IP", ex);
            }

            return updateDDR;
        }

        //This function will Create the iDRAC DDR in the SCCM Inbox File Share
        private static bool CreateIdracDDR(
            string siteCode,
            string hostName,
            string ipAddress,
            string smbiosguid,
            string Model,
            string[] resourceNames,
            WSManProxy wsmanProxyObj,
            Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager connection,
            string sccmUserName,
            SecureString sccmPassword,
            bool isLicensed,
            string customcollection,
            string customcollectionqueryid
            )
        {
            // Collects the record properties from the caller's arguments and from wsmanProxyObj.
            // It writes the DDR while impersonating sccmUserName and returns true only when the
            // whole sequence finishes without an exception. Failures are logged here, and the
            // errorString local is never handed back to the caller.
            string errorString = string.Empty;
            string ipSubnetsWQL = string.Empty;
            string machineOS = string.Empty;
            string ddrDriverPackVersion = string.Empty;

            string[] returnedDriversAvailableCategories = null;
            string[] returnedMacAddresses = null;
            uint maxOsdInProgressRetry = 24; //duration - 12 mins :(maxOsdInProgressRetry * 30sec)
            bool ddrWriteStatus = false;

            try
            {
                // The siteCode argument is overwritten with the value read from the connection, so
                // the caller's value never reaches the record.
                siteCode = getSmsSiteCode(connection);
                // The inbox format is resolved here, before impersonation starts, so this lookup
                // runs under the current identity.
                string ddrFilePathFormat = getDDRInboxLocation(connection);

                ImpersonationV2 runas = new ImpersonationV2();
                string[] impersonateParams = null;

                // For example, "CORP\svc" splits into index 0 "CORP" (domain) and index 1 "svc"
                // (user). Only those first two parts are used later.
                if (!string.IsNullOrEmpty(sccmUserName))
                {
                    // A name with no domain part is taken as a user with an empty domain.
                    impersonateParams = sccmUserName.Contains("\\") ? sccmUserName.Split('\\') : new string[] { "", sccmUserName };
                }
                else
                {
                    // Two empty parts keep impersonateParams[0] and impersonateParams[1] valid
                    // when no account is given.
                    impersonateParams = new string[] { "", "" };
                }

                // The record is opened with the same architecture and agent name used by the
                // update methods.
                DDRFile ddr = new DDRFile("iDRAC", "CustomAgent", siteCode);

                ddr.DDRAddString("Netbios Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                ddr.DDRAddString("ProvisioningMethod", "Imported", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                // Licensed is always written, as Yes or No, with ADDPROP_NAME.
                if (isLicensed)
                {
                    ddr.DDRAddString("Licensed", "Yes", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                }
                else
                {
                    ddr.DDRAddString("Licensed", "No", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                }

                ddr.DDRAddString("Computer Name", hostName, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                ddr.DDRAddStringArray("Resource Names", resourceNames, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                ddr.DDRAddString("Description", "Contoso iDRAC", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);
                ddr.DDRAddString("IP Addresses", ipAddress, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                // SMBIOS GUID and Model are left out when empty, while the update methods write
                // empty strings for them.
                if (!String.IsNullOrEmpty(smbiosguid))
                {
                    ddr.DDRAddString("SMBIOS GUID", smbiosguid, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                }

                if (!String.IsNullOrEmpty(Model))
                {
                    ddr.DDRAddString("Model", Model, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                }

                // Whether the property is added depends on customcollection, but the value written
                // under CustomCollectionName is customcollectionqueryid, with a width of 128.
                if (!String.IsNullOrEmpty(customcollection))
                {
                    ddr.DDRAddString("CustomCollectionName", customcollectionqueryid, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                }

                // Tracing both checks: a non-empty subnet reported together with an error clears
                // the error and is still added. An empty subnet is never added. So IP Subnets
                // appears whenever a non-empty value comes back.
                ipSubnetsWQL = wsmanProxyObj.getIdracSubnetMask(out errorString);
                if (String.IsNullOrEmpty(ipSubnetsWQL) || !String.IsNullOrEmpty(errorString))
                {
                    errorString = string.Empty;
                }
                if (!String.IsNullOrEmpty(ipSubnetsWQL) && String.IsNullOrEmpty(errorString))
                {
                    ddr.DDRAddString("IP Subnets", ipSubnetsWQL, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_REPLACE);
                }

                // The error is cleared so that nothing from the subnet query affects the MAC
                // check.
                errorString = string.Empty;
                returnedMacAddresses = wsmanProxyObj.getIdracMacAddresses(out errorString);
                // The MAC key array is added only for a non-empty result with no error; otherwise
                // the record has no MAC Addresses property.
                if (returnedMacAddresses != null && returnedMacAddresses.Length > 0 && String.IsNullOrEmpty(errorString))
                {
                    ddr.DDRAddStringArray("MAC Addresses", returnedMacAddresses, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY | DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                }

                ddr.DDRAddString("OSName", "", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);

                //Code change to make sure the SCCM Discovery is waiting for the OSD to finish
                //Steps-
                //1. Check the Machine OS
                //2. If OSD3, wait for 30 seconds and check again
                //3. If the OS is empty or something else set the autodriver to be set as error
                errorString = string.Empty;
                // Each pass asks for driver pack data. On success, the categories and version are
                // added and the loop exits. On failure while the OS reads OSD3, the thread sleeps
                // for 30 seconds and tries again. On any other failure, "Unknown" is written and
                // the loop exits. If all 24 passes see OSD3, the loop ends after about 12 minutes
                // with neither driver property added.
                for (uint j = 0; j < maxOsdInProgressRetry; j++)
                {
                    returnedDriversAvailableCategories = wsmanProxyObj.runGetDriverPackInfo(out ddrDriverPackVersion, out errorString, out machineOS);
                    if (returnedDriversAvailableCategories == null || returnedDriversAvailableCategories.Length == 0 || !String.IsNullOrEmpty(errorString))
                    {
                        // The comparison ignores case, so "osd3" also counts; a null machineOS
                        // does not match and takes the Unknown branch.
                        if (String.Compare(machineOS, "OSD3", true) == 0)
                        {
                            Thread.Sleep(30000);
                            continue;
                        }
                        else
                        {
                            ddr.DDRAddString("Driver Pack Version", "Unknown", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                            break;
                        }
                    }
                    else
                    {
                        // Categories are written as an array property with a width of 128; the
                        // version falls back to Unknown when it is empty.
                        ddr.DDRAddStringArray("Drivers Available For", returnedDriversAvailableCategories, 128, DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                        if (String.IsNullOrEmpty(ddrDriverPackVersion))
                        {
                            ddr.DDRAddString("Driver Pack Version", "Unknown", 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        }
                        else
                        {
                            ddr.DDRAddString("Driver Pack Version", ddrDriverPackVersion, 64, DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                        }
                        break;
                    }
                }

                // The file is named after the hostName argument, for example "srv01" gives
                // Idrac-srv01.ddr. This is the same pattern the SMS_R_System update methods build
                // from the stored NetBIOS name.
                string ddrFileName = "Idrac-" + hostName + ".ddr";
                string ddrFilePath = string.Format(ddrFilePathFormat, ddrFileName);

                // Only the domain and user are logged, never the password.
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Impersonate user using: domain=" + impersonateParams[0] + ", user=" + impersonateParams[1]);
                // Argument order is user first, then domain; with no account configured, both
                // parts are empty strings.
                runas.impersonateUser(impersonateParams[1], impersonateParams[0], sccmPassword);
                // Impersonation covers only the file write, because the try/finally wraps this
                // single call.
                try
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SMSRESGEN writing DDR to " + ddrFilePath + ", IP Address:" + ipAddress);
                    ddr.DDRWrite(ddrFilePath);
                }
                finally
                {
                    // Undone also when the write throws.
                    runas.impersonateUserUndo();
                }

                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "CreateIdracDDR() - DDR write complete");
                errorString = string.Empty;

                // Reached only after the write and the undo of impersonation have both completed.
                ddrWriteStatus = true;
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged together; the caller sees only false.
                ddrWriteStatus = false;
                errorString = ex.Message + ex.StackTrace;
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateIdracDDR() - Exception: " + errorString);
            }

            return ddrWriteStatus;
        }

        /// <summary>
        /// Connects with the given credentials and passes the connection to the other overload. If
        /// Connect returns null, Connect's errorString is replaced by a fixed message and an empty
        /// name is returned. Otherwise errorString keeps whatever Connect set.
        /// </summary>
        public static string getSmsSiteName(string hostName, string userName, SecureString password, out string errorString)
        {
            string siteName = String.Empty;
            errorString = String.Empty;
            WqlConnectionManager connectionMgr;

            /* Connect to SCCM machine */
            connectionMgr = Connect(hostName, userName, password, out errorString);
            if (connectionMgr != null)
            {
                siteName = getSmsSiteName(connectionMgr);
            }
            else
            {
                errorString = "Unable to connect to SMS_Provider";
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmsSiteName(): " + errorString);
            }
            return siteName;
        }

        /// <summary>
        /// Reads every SMS_Site row and keeps the SiteName of rows whose Type is 2. When several
        /// rows match, the last one wins; when none match, the result is empty. An exception is
        /// logged at debug level, and the method returns whatever name was found before it.
        /// </summary>
        public static string getSmsSiteName(WqlConnectionManager conn)
        {
            string wqlQuery = "SELECT * from SMS_Site";
            string siteName = string.Empty;

            try
            {
                // The single result object returned by ExecuteQuery is enumerated as a collection
                // of site rows.
                IResultObject siteObj = conn.QueryProcessor.ExecuteQuery(wqlQuery);
                if (siteObj != null)
                {
                    foreach (IResultObject site in siteObj)
                    {
                        // Get() loads the row's properties before Type and SiteName are read.
                        site.Get();
                        if (site["Type"].IntegerValue == 2)
                        {
                            siteName = site["SiteName"].StringValue;
                        }
                    }
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getSmsSiteName() - Site Name is " + siteName);
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmsSiteName() - Error determining siteName ");
                }
            }
            catch (Exception e)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmsSiteName() - Exception:" + e.Message);
            }
            return siteName;
        }

        //gets the root inboxes folder
        private static string getSmsDDRInboxPath(WqlConnectionManager conn)
        {
            // Reads DDRPath from the first instance of the OOB settings class with ResourceID 1,
            // on the site server named by the connection. The result is empty when the connection
            // is null, when no instance exists, or when anything throws, including ToString on a
            // missing DDRPath.
            string ddrInboxPath = string.Empty;
            string ex = string.Empty;

            try
            {
                if (conn != null)
                {
                    string query = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";
                    // The server name comes from the connection's own ServerName entry, so the WMI
                    // lookup targets the same site server.
                    DLCIWMIConnector smsWmiClient = DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(conn));
                    ManagementObjectCollection resultSet = smsWmiClient.GetInstances(query);
                    if (resultSet != null && resultSet.Count > 0)
                    {
                        foreach (ManagementObject result in resultSet)
                        {
                            result.Get();
                            ddrInboxPath = result["DDRPath"].ToString();
                            break;
                        }
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Found DDR path: " + ddrInboxPath);
                    }
                }
                else
                {
                    ex = "Connection param is NULL";
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsDDRInboxPath() " + ex);
                }
            }
            catch (Exception e)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsDDRInboxPath()", e);
            }
            return ddrInboxPath;
        }

        /// <summary>
        /// Returns the ServerName entry of the connection's named values as text; the caller in
        /// this file checks the connection for null before calling.
        /// </summary>
        public static string GetSiteServerName(ConnectionManagerBase conn)
        {
            string serverName = conn.NamedValueDictionary["ServerName"].ToString();
            return serverName;
        }

        /// <summary>
        /// Determines the location where the autogenerated DDR should be stored
        /// </summary>
        /// <param name="conn">Connection with SCCM WMI</param>
        /// <returns>DDR storage path</returns>
        private static string getDDRInboxLocation(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager conn)
        {
            //DDR location is saved in the WMI OOB config settings class
            //The WMI API is takes longer to load when using the 32 bit OS agent to call the API that runs in 64 bit
            //Hence reading from registry as a fallback mechanism.
            string ddrInboxPath = string.Empty;

            // The two sources give different kinds of path. The WMI value is the inbox folder
            // itself, so only \{0} is appended. The registry gives the installation directory, so
            // \inboxes\auth\ddm.box\{0} is appended; for example, D:\CM becomes
            // D:\CM\inboxes\auth\ddm.box\{0}. If both are empty, the result stays empty, and
            // callers treat that as having no location.
            ddrInboxPath = getSmsDDRInboxPath(conn);

            //fall back mechanism to read DDRLocation from registry
            if (ddrInboxPath.Length == 0)
            {
                ddrInboxPath = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Installation Directory");
                if (ddrInboxPath.Length > 0)
                {
                    //appending the inbox folder to get the location where ddr needs to be dropped
                    ddrInboxPath = ddrInboxPath + "\\inboxes\\auth\\ddm.box\\{0}" ;
                }
            }
            else
            {
                //adding format specifier to replace with ddr file name later
                ddrInboxPath = ddrInboxPath + "\\{0}";
            }

            return ddrInboxPath;

        }

        /// <summary>
        /// The explicit cast sits outside any try, so a connection of another type throws
        /// InvalidCastException to the caller.
        /// </summary>
        public static string getSmsSiteCode(ConnectionManagerBase conn)
        {
           Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager wqlconn = (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager)conn;
           return getSmsSiteCode(wqlconn);
        }

        /// <summary>
        /// Uses the instance's wqlconnection, the same connection the update methods use for the
        /// inbox location.
        /// </summary>
        public string getSmsSiteCode()
        {
            return getSmsSiteCode(wqlconnection);
        }

        /// <summary>
        /// Reads the ConnectedSiteCode entry from the connection's named values. A missing key is
        /// logged as an error, while a present but null value returns empty without a log.
        /// Exceptions are logged, and the result is an empty string on every failure; callers pass
        /// it straight into new DDRFile records.
        /// </summary>
        public static string getSmsSiteCode(WqlConnectionManager wqlconn)
        {
            string siteCode = string.Empty;

            try
            {
                if (wqlconn != null)
                {
                    object siteCodeValue = null;
                    if(!wqlconn.NamedValueDictionary.TryGetValue("ConnectedSiteCode", out siteCodeValue))
                    {
                        DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsSiteCode(WqlConnectionManager) - Unable to retrieve the SiteCode");
                    }
                    else
                    {
                       if(siteCodeValue != null)
                       {
                          siteCode = siteCodeValue.ToString();
                          DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getSmsSiteCode(WqlConnectionManager) - SiteCode : " + siteCode);
                       }
                    }
                }
                else
                {
                    DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsSiteCode(WqlConnectionManager) - Unable to retrieve the SiteCode as the connection is null!");
                }
            }
            catch (Exception e)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsSiteCode() - Exception : Unable to get SiteCode : " + e.Message, e);
            }
            return siteCode;
        }

        /// <summary>
        /// Queries the local root\sms WMI namespace for SMS_ProviderLocation instead of the
        /// registry, and keeps the sitecode of the last instance returned. Only ManagementException
        /// is caught here; other exceptions reach the caller.
        /// </summary>
        public static string getSmsSiteCodeFromRegistry()
        {
            string siteCode = string.Empty;

            try
            {
                ManagementScope scope = new ManagementScope(@"\\localhost\root\sms");
                ObjectQuery query = new ObjectQuery("SELECT * from SMS_ProviderLocation");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection objectCollection = searcher.Get();

                foreach (ManagementObject managementObject in objectCollection)
                {
                    siteCode = managementObject["sitecode"].ToString();
                }
            }
            catch (ManagementException err)
            {
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getSmsSiteCodeFromRegistry() - Exception : SiteCode : " + err.Message, err);
            }
            return siteCode;
        }

        /// <summary>
        /// Both values come from the Identification registry key through IntegrationKitUtilities.
        /// siteName receives the Site Server value and siteCode receives the Site Code value.
        /// </summary>
        public static void getSmsSiteCodeAndName(WqlConnectionManager conn, out string siteCode, out string siteName)
        {
            siteCode = siteName = string.Empty;
            siteName = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Server");
            siteCode = IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Site Code");
        }

        /// <summary>
        /// Connects with the given credentials and passes the connection to the connection-based
        /// overload. A failed connection returns an empty list, never null, together with a fixed
        /// error message.
        /// </summary>
        public static List<string> getBootImageNames(string hostname, string sccmUsername, SecureString sccmPassword, out string errorString)
        {
            WqlConnectionManager connectionMgr;
            List<string> bootImages = new List<string>();
            errorString = string.Empty;

            /* Connect to SCCM machine */
            connectionMgr = Connect(hostname, sccmUsername, sccmPassword, out errorString);
            if (connectionMgr != null)
            {
                bootImages = getBootImageNames(connectionMgr, out errorString);
            }
            else
            {
                errorString = "Unable to connect to SMS_Provider";
                DLC.ConfigUtility.Common.DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getBootImageNames(): " + errorString);
            }
            return bootImages;
        }

    }

}

/*
 * Imports a server into Configuration Manager. Over WS-Management it reads the server's SMBIOS
 * GUID and host MAC addresses, then creates a machine record with the SMS_Site ImportMachineEntry
 * method. After that it drops discovery data record (DDR) files for the server and for its
 * management controller into the site's DDR inbox. The entry method runs under the caller's
 * Windows identity and a type-wide lock, and hands its open WS-Management proxy and WQL connection
 * to the import variant of the DDR builder; that builder finds the SMS_R_System record by NetBIOS
 * name, fills both DDRs and writes them while impersonating the Configuration Manager account.
 * ModifyHostUsingDDR builds the same pair of DDRs with a slightly different property set and has
 * no fallback when the record lookup finds nothing. Results travel as status strings: empty when
 * no step reported an error, otherwise the error text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security;
using System.Security.Principal;
using System.Management;
using System.Diagnostics;
using System.Linq;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using DLC.ConfigUtility.Types;
using DLC.ConfigUtility.Common;
using wsmanutilities;
using smsclictr.automation;




namespace sccmutilities
{
    /// <summary>
    /// SCCMProxy - SCCM plugin
    /// </summary>
    public partial class SCCMProxy
    {
        /// <summary>
        /// CreateNewHostForImportTorritixServers - Import torritix server
        /// </summary>
        public static string CreateNewHostForImportTorritixServers(string ipAddress, string userName, SecureString password, string hostName, bool skipCAcheck, bool skipCNcheck,
            string sccmHostName, string sccmUserName, SecureString sccmPassword, IPrincipal parentIdent, string collection, int idx, bool isLicensed, string serviceTag, string nodeID,
            string customcollection, string customcollectionqueryid)
        {
            // retval is the only result the caller gets back. It stays empty unless one of the
            // failure branches below stores a message, so an empty return means no step reported
            // an error. That includes the single-MAC case, where the import runs but no DDR is
            // written.
            string retval = string.Empty;
            string connectionStatus = string.Empty;
            // retries counts extra attempts after the first getHostMacAddresses call, and
            // sleepPeriod is in milliseconds. Worst case: one failing call plus four failing
            // retries, each retry preceded by a 30000 ms sleep, is 120 s spent sleeping while the
            // lock below is held.
            uint retries = 0;
            int sleepPeriod = 30000;
            // Element 0 of this array becomes the ImportMachineEntry MACAddress. The whole array
            // later becomes the System DDR's MAC key list.
            string[] hostMacAddresses = null;
            // An empty platformGuid means no usable SMBIOS GUID. Both the import parameters and
            // the controller DDR test it for emptiness and then leave the GUID out.
            string platformGuid = string.Empty;
            // The keys of this dictionary are passed as the in-parameters of ImportMachineEntry,
            // so their spelling must match that method's parameter names.
            Dictionary<string, object> importMachineEntryParams = new Dictionary<string, object>();
            // Impersonation is set up before the try below, so wic is assigned by the time the
            // finally calls Undo on it. Both the thread principal and the OS token are switched,
            // so logging that reads Thread.CurrentPrincipal sees the caller. The cast throws
            // unless parentIdent.Identity is a WindowsIdentity.
            WindowsImpersonationContext wic = null;

            // Impersonate the passed in user
            Thread.CurrentPrincipal = parentIdent;
            // Get the current windows identity
            WindowsIdentity parentIdentity = (WindowsIdentity)parentIdent.Identity;
            // Impersonate the passed in user
            wic = parentIdentity.Impersonate();

            // Ensure we are as serial as possible
            try
            {
            // Locking on the SCCMProxy Type object makes every caller in the process that takes
            // this lock run one at a time. That includes the 30-second retry sleeps and the SCCM
            // calls, so parallel imports queue here rather than running together.
            lock (typeof(SCCMProxy))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                    "SCCMProxy::CreateNewHostForImportTorritixServers() - Acquired Lock in create of new host:" + hostName);


                //If retrieving hostMacAddresses fails on the first try, we are going to retry getHostMac 4 times, waiting sleep period between retries
                retries = 0;

                //Get Host MAC addresses 
                WSSystemView wsView = new WSSystemView(ipAddress, new AuthInfo(userName, password, skipCAcheck, skipCNcheck));
                // sysView may stay null. Its PlatformGUID and Model are read only behind null
                // checks, and the model is handed on as null in that case.
                SystemView sysView = null;

                //Torritix 11G idracs that use iDRACTools dont have a SysterViewEnumeration, as such SysView will be null
                sysView = wsView.GetSystemView();
                // A missing SystemView only produces a warning. The import carries on without
                // SMBIOS GUID or model.
                if (sysView == null)
                {
                    DLCUtilLogger.Instance.WriteServerWarn(string.Empty,
                        "SCCMProxy::CreateNewHostForImportTorritixServers() - Warning: Unable to get SystemView enumeration during discovery");
                }

                //Need to get SMBIOSGUID for this server - particularly important for Torritix 11G servers that need it for MAC binding scripts
                if (sysView != null && string.IsNullOrEmpty(sysView.PlatformGUID))
                {
                    // An empty PlatformGUID is also only a warning, and platformGuid stays empty.
                    DLCUtilLogger.Instance.WriteServerWarn(string.Empty,
                        "SCCMProxy::CreateNewHostForImportTorritixServers() - Warning: Unable to get SMBIOSGUID from IDRAC");
                }
                else if (sysView != null)
                {
                    // The raw platform GUID is upper-cased before ConvertPlatformGUIDtoSMBIOSGUID
                    // reformats it. A result equal to ZeroGUID is then treated as if no GUID had
                    // been returned.
                    platformGuid = ConvertPlatformGUIDtoSMBIOSGUID(sysView.PlatformGUID.ToUpper());
                    if (platformGuid.Equals(ZeroGUID))
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty,
                            "SCCMProxy::CreateNewHostForImportTorritixServers() - Warning: Got an incorrect SMBIOSGUID from IDRAC");
                        // Clearing the value makes both the import parameters and the controller
                        // DDR omit the SMBIOS GUID, because each of them adds it only when it is
                        // non-empty.
                        platformGuid = string.Empty;
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                            "SCCMProxy::CreateNewHostForImportTorritixServers() - SMBIOSGUID: " + platformGuid);
                    }
                }

                //Connect to device via WSMAN
                WSManProxy wsManProxy = new WSManProxy(ipAddress, new AuthInfo(userName, password, skipCAcheck, skipCNcheck));
                // When initStatus is false the proxy could not talk to the device. Control goes to
                // the final else, which returns the "Unable to determine mac address" message
                // without contacting SCCM.
                if (wsManProxy != null && wsManProxy.initStatus == true)
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                        "SCCMProxy::CreateNewHostForImportTorritixServers()- Calling getHostMacAddresses");
                    // Success is judged by connectionStatus coming back empty, not by the returned
                    // array. The array is checked separately once the status is clean.
                    hostMacAddresses = wsManProxy.getHostMacAddresses(out connectionStatus);

                    if (!string.IsNullOrEmpty(connectionStatus))
                    {
                        //Something went wrong and we have not been able to retrieve the Host(Server or host OS) Mac addresses
                        //Retry getHostMac several times
                        while (retries < 4)
                        {
                            // Trace: retries goes 1, 2, 3, 4. Each pass sleeps 30 s before calling
                            // again, so a device that recovers on the third retry costs 90 s. If
                            // all four fail, connectionStatus keeps the last error.
                            retries++;
                            Thread.Sleep(sleepPeriod);
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                "SCCMProxy::CreateNewHostForImportTorritixServers() - Retry wsman cmd #" + retries);
                            connectionStatus = String.Empty;
                            // Each retry overwrites hostMacAddresses, so after the loop the array
                            // always belongs to the attempt whose status is being checked.
                            hostMacAddresses = wsManProxy.getHostMacAddresses(out connectionStatus);
                            if (string.IsNullOrEmpty(connectionStatus))
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                    "SCCMProxy::CreateNewHostForImportTorritixServers() - getHostMac() No error on retry #" + retries);
                                // Leaving the loop here keeps the MAC list from the successful
                                // attempt.
                                break;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty,
                                    "SCCMProxy::CreateNewHostForImportTorritixServers() - getHostMac() Error on retry #" + connectionStatus);
                            }
                        }
                    }

                    //Check for connection status
                    if (!String.IsNullOrEmpty(connectionStatus))
                    {
                        // A WS-Management error that outlasted every retry becomes the return
                        // value unchanged, and SCCM is never contacted.
                        retval = connectionStatus;
                    }
                    //Check if mac addresses are null
                    else if (hostMacAddresses != null && hostMacAddresses.Length > 0)
                    {
                        //Connect to SCCM software
                        string sccmConnectionStatus = string.Empty;

                        //Host Mac address were successfully retrieved from target host
                        importMachineEntryParams.Add("MACAddress", hostMacAddresses[0]);
                        // NetbiosName is the hostName argument exactly as passed in.
                        // OverwriteExistingRecord set to false asks the site not to replace an
                        // existing record.
                        importMachineEntryParams.Add("NetbiosName", hostName);
                        importMachineEntryParams.Add("OverwriteExistingRecord", false);
                        if (!string.IsNullOrEmpty(platformGuid))
                        {
                            // SMBIOSGUID is only sent when a GUID was read and it did not match
                            // ZeroGUID.
                            importMachineEntryParams.Add("SMBIOSGUID", platformGuid);
                        }

                        //Connect to SCCM WQL interface
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                            "SCCMProxy::CreateNewHostForImportTorritixServers()- Connecting to SCCM " + sccmHostName + ". User: " + sccmUserName);

                        // Connect uses the Configuration Manager account, which is separate from
                        // the WS-Management credentials above. A null connection and a non-empty
                        // status both count as failure, and the status text is what gets returned.
                        WqlConnectionManager sccmConnection = Connect(sccmHostName, sccmUserName, sccmPassword, out sccmConnectionStatus);
                        if (sccmConnection != null && string.IsNullOrEmpty(sccmConnectionStatus))
                        {
                            try
                            {
                                // Logging both the thread principal and Environment.UserName shows
                                // which identity the SCCM calls below actually run under.
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                    "User name context:" + Thread.CurrentPrincipal.Identity.Name + " :Env user: " + Environment.UserName);

                                //Import the server into SCCM and create the SCCM Resource
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                                                        "SCCMProxy::CreateNewHostForImportTorritixServers()- Calling ImportMachineEntry");

                                // Each parameter is logged before the call, so a rejected import
                                // can be matched to the values that were sent.
                                foreach (KeyValuePair<string, object> kvp in importMachineEntryParams)
                                {
                                    if (kvp.Value != null)
                                    {
                                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty,
                                                                       "SCCMProxy::CreateNewHost()- Calling ImportMachineEntry: Key=" + kvp.Key + " Val=" + kvp.Value.ToString());
                                    }
                                    else
                                    {
                                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty,
                                                                       "SCCMProxy::CreateNewHost()- Calling ImportMachineEntry: Key=" + kvp.Key + " Val=NULL");
                                    }
                                }
                                // ImportMachineEntry is a static method of the SMS_Site class,
                                // invoked through the WQL connection with the dictionary as
                                // in-parameters.
                                IResultObject importResults = sccmConnection.ExecuteMethod(
                                                                              "SMS_Site",
                                                                              "ImportMachineEntry",
                                                                              importMachineEntryParams);
                                // The DDR stage runs only when isQueryResultNull reports that a
                                // result came back. Otherwise the fixed "Unable to import host"
                                // message is returned.
                                if (!isQueryResultNull(importResults))
                                {
                                    //Update the DDR with other Device info
                                    if (hostMacAddresses.Length > 1)
                                    {
                                        // DDRs are written only when the server reported more than
                                        // one MAC address. With exactly one, the machine is
                                        // imported alone, retval stays empty and isImportSuccess
                                        // is left unchanged.
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                            "SCCMProxy::CreateNewHostForImportTorritixServers()- Calling ModifyHostUsingDDR");

                                        // The same open wsManProxy and sccmConnection are reused,
                                        // and the model is passed as null when no SystemView was
                                        // read. Any non-empty status from the builder becomes this
                                        // method's result.
                                        retval = ModifyHostUsingDDRForImportTorritixServers(platformGuid, hostName, hostMacAddresses, ipAddress,
                                            (sysView == null ? null : sysView.Model), sccmHostName, sccmUserName, sccmPassword, wsManProxy, sccmConnection, collection, isLicensed, serviceTag, nodeID,
                                            customcollection, customcollectionqueryid);

                                        if (!string.IsNullOrEmpty(retval))
                                        {
                                            // The copy into connectionStatus only feeds the log
                                            // line that follows.
                                            connectionStatus = retval;
                                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                                "SCCMProxy::CreateNewHostForImportTorritixServers():Can not modify host" + connectionStatus);
                                        }
                                        else
                                        {
                                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                                "SCCMProxy::CreateNewHostForImportTorritixServers():Successfully created Host & IDRAC DDR");
                                            // isImportSuccess is set only on this path, after
                                            // ImportMachineEntry returned a result and the DDR
                                            // builder reported no error.
                                            isImportSuccess = true;
                                        }
                                    }
                                    else
                                    {
                                        // With a single MAC address the method still returns an
                                        // empty string.
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                            "SCCMProxy::CreateNewHostForImportTorritixServers(): Not modifying host - only 1 MAC");
                                    }
                                }
                                else
                                {
                                    // This fixed message replaces whatever ImportMachineEntry
                                    // produced. The provider's own detail is not returned.
                                    retval = "Unable to import host " + hostName + " into SCCM";
                                    DLCUtilLogger.Instance.WriteServerError(string.Empty,
                                        "SCCMProxy::CreateNewHostForImportTorritixServers():" + retval);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from ImportMachineEntry or from the DDR builder end
                                // here. Only the message text is returned, and the lock and
                                // impersonation are still released on the way out.
                                retval = ex.Message;
                                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                                    "SCCMProxy::CreateNewHostForImportTorritixServers() Exception:" + retval);
                            }

                        }
                        else
                        {
                            // The status text from Connect is returned as the result.
                            retval = sccmConnectionStatus;
                            DLCUtilLogger.Instance.WriteServerError(string.Empty,
                                "SCCMProxy::CreateNewHostForImportTorritixServers():" + retval);
                        }
                    }
                    else
                    {
                        // This branch covers both a null array and an empty one, even though the
                        // message says NULL.
                        retval = "Mac address for host " + hostName + " were NULL";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty,
                            "SCCMProxy::CreateNewHostForImportTorritixServers():" + retval);
                    }
                }
                else
                {
                    // Reached when the WS-Management proxy failed to initialise.
                    retval = "Unable to determine mac address for host " + hostName;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty,
                        "SCCMProxy::CreateNewHostForImportTorritixServers():" + retval);
                }

                // This line is logged just before the lock is released at the end of the lock
                // block.
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                    "SCCMProxy::CreateNewHostForImportTorritixServers(): Releasing lock for thread:" + hostName);
            }
            }
            catch (Exception ex)
            {
                // The outer catch handles exceptions raised outside the inner try, for example
                // from building the WS-Management objects or from GetSystemView. The finally then
                // undoes impersonation and sets the event at _doneEvents[idx] on every path
                // through the try, so whatever waits on that index is released even after an
                // error.
                retval = ex.Message;
                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                    "SCCMProxy::CreateNewHostForImportTorritixServers() Exception:" + retval);
            }
            finally
            {
                //Close Impersonation handle
                wic.Undo();

                //We are done with this device
                _doneEvents[idx].Set();
            }
            // The finally above has already run by the time this value reaches the caller.
            return retval;
        }

        /// <summary>
        /// Writes a System DDR and a controller DDR for a server that already has an SMS_R_System
        /// record. It validates the name, finds the record, fills both DDRs and writes them to the
        /// site's DDR inbox while impersonating the Configuration Manager account. It returns empty
        /// when the record was found and both writes succeeded, and also when no record matched.
        /// Unlike the import variant, it records ProvisioningMethod as "Discovered", adds no custom
        /// collection or OSName property, and has no fallback when the lookup is empty.
        /// </summary>
        private static string ModifyHostUsingDDR(string smbiosguid, string hostName, string[] hostMacAddresses, string ipAddress, string Model, string sccmHostName,
            string sccmUserName, SecureString sccmPassword, WSManProxy wsmanProxyObj, WqlConnectionManager connection, bool isLicensed,
            string serviceTag, string nodeID)
        {
            string statusStr = string.Empty;
            string siteCode = string.Empty;
            // The name is escaped for a WQL string literal. Backslashes are doubled first, then
            // quotes are escaped: a'b becomes a\'b. Reversing the order would double the new
            // backslash into a\\'b, which ends the literal early. A null name becomes an empty
            // string.
            string query = string.Format("SELECT * from SMS_R_System WHERE NetbiosName='{0}'",
                (hostName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));

            string idracSubnetMask = string.Empty;
            string driverPackVersion = string.Empty;
            string platformGuid = string.Empty;
            string[] idracMacAddresses = null;
            string[] driversAvailableFor = null;
            // This single entry fills the controller DDR's Resource Names property.
            string[] resourceNames = { "Torritix iDRAC" };
            // retries caps the driver-pack attempts at 24. With a 30000 ms wait between them, the
            // loop can run for up to 12 minutes.
            uint retries = 24;
            uint retries_cnt = 0;

            //
            // Check for valid service tag.
            //
            if (!Utils.IsValidServiceTag(hostName))
            {
                // The host name must pass IsValidServiceTag. On failure the method returns before
                // any query runs, so no DDR is written.
                statusStr = "Error: Invalid service tag provided";
                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                    "SCCMProxy::ModifyHostUsingDDR() - " + statusStr);
                return statusStr;
            }

            // statusStr is always empty at this point, so only the connection decides the branch.
            // A null connection logs and returns an empty string.
            if (connection != null && string.IsNullOrEmpty(statusStr))
            {
                try
                {
                    // Get the doner record (the discovery record to copy from)
                    IResultObject doner = connection.QueryProcessor.ExecuteQuery(query);
                    // The flag stays true only when the query enumerates zero rows.
                    bool updateNotCompleted = true;
                    if (doner != null)
                    {
                        // Both the try and the catch end in break, so only the first matching
                        // record is processed and any further matches are ignored.
                        foreach (IResultObject result in doner)
                        {
                            updateNotCompleted = false;
                            // Get loads the full property set of the row from the provider.
                            result.Get();

                            try
                            {
                                // Get the site code from the current connection
                                siteCode = getSmsSiteCode(connection);

                                // The System DDR flags Netbios Name and MAC Addresses as keys,
                                // which is how the site can tie it to the machine record. 64 is
                                // the length limit passed for each value.
                                DDRFile ddrFile = new DDRFile("System", // Resource Type Name
                                    "CustomAgent",  // Agent Type
                                    siteCode); // Your SMS site code, will be normalized later.
                                ddrFile.DDRAddString("Netbios Name",
                                   hostName,
                                   64,
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY);
                                // The host MAC list is added as a key array.
                                ddrFile.DDRAddStringArray("MAC Addresses",
                                   hostMacAddresses,
                                   64,
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                                // The inbox location is used as a format string, and the file name
                                // is placed at its {0}. Both DDRs land in the same inbox.
                                string ddrFileName = hostName + ".ddr";

                                // Obtain the DDR inbox location
                                string ddrInboxLocInfo = getDDRInboxLocation(connection);

                                // Appropriately create the full DDR inbox path
                                string ddrOutputPath = string.Format(ddrInboxLocInfo, ddrFileName);

                                //Impersonate the passed in user
                                ImpersonationV2 runas = new ImpersonationV2();

                                // A name with no domain part is taken as a user with an empty
                                // domain.
                                string[] impersonateParams = sccmUserName.Contains("\\") ? sccmUserName.Split('\\') : new string[] { "", sccmUserName };

                                //Create the DDR structure
                                DDRFile ddrFileIdrac = new DDRFile("iDRAC",  // Resource Type Name
                                    "CustomAgent",  // Agent Type
                                    siteCode); // Your SMS site code, will be normalized later.
                                // Host Name
                                ddrFileIdrac.DDRAddString("Netbios Name",
                                    hostName,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                                // Computer Name repeats the NetBIOS name as a plain, unflagged
                                // property.
                                ddrFileIdrac.DDRAddString("Computer Name",
                                    hostName,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // A null service tag becomes an empty string, so the property is
                                // always present. Only the local parameter changes.
                                serviceTag = serviceTag == null ? string.Empty : serviceTag;
                                ddrFileIdrac.DDRAddString("Service Tag",
                                    serviceTag,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // A null node ID is written as an empty string.
                                ddrFileIdrac.DDRAddString("Node ID",
                                    nodeID == null ? string.Empty : nodeID,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // "Discovered" is what sets this path apart in the DDR; the import
                                // variant writes "Imported".
                                ddrFileIdrac.DDRAddString("ProvisioningMethod",
                                    "Discovered",
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                                //Check for License
                                if (isLicensed)
                                {
                                    // Licensing is recorded as the string "Yes" or "No", not as a
                                    // boolean.
                                    ddrFileIdrac.DDRAddString("Licensed",
                                        "Yes",
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                                }
                                else
                                {
                                    // Unlicensed servers still get the property, with the value
                                    // "No".
                                    ddrFileIdrac.DDRAddString("Licensed",
                                        "No",
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                                }

                                // IPMI Sensor Resource Names
                                ddrFileIdrac.DDRAddStringArray("Resource Names",
                                    resourceNames,
                                    128,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // Description
                                ddrFileIdrac.DDRAddString("Description",
                                    "Torritix iDRAC",
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);

                                // IP Address
                                ddrFileIdrac.DDRAddString("IP Addresses",
                                    ipAddress,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // SMBIOS GUID and Model are added only when present. A server read
                                // without a SystemView therefore gets a controller DDR that has
                                // neither.
                                if (!string.IsNullOrEmpty(smbiosguid))
                                {
                                    // SMBIOSGUID
                                    ddrFileIdrac.DDRAddString("SMBIOS GUID",
                                        smbiosguid,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                }

                                if (!string.IsNullOrEmpty(Model))
                                {
                                    ddrFileIdrac.DDRAddString("Model",
                                        Model,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                }

                                // The subnet lookup reports errors through statusStr, which this
                                // code overwrites.
                                idracSubnetMask = wsmanProxyObj.getIdracSubnetMask(out statusStr);
                                if (string.IsNullOrEmpty(idracSubnetMask) || !string.IsNullOrEmpty(statusStr))
                                {
                                    statusStr = string.Empty;
                                }

                                // Because any error text was cleared just above, a failed subnet
                                // lookup never becomes the method's result. A non-empty mask is
                                // added even if the lookup also reported an error.
                                if ((!string.IsNullOrEmpty(idracSubnetMask)) && (string.IsNullOrEmpty(statusStr)))
                                {
                                    // Add subnet mask to DDR
                                    ddrFileIdrac.DDRAddString("IP Subnets",
                                        idracSubnetMask,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_REPLACE);
                                }

                                // Get iDRAC mac addresses
                                statusStr = string.Empty;
                                // Controller MAC addresses go in as a key array only when the
                                // lookup returned some and reported no error. Otherwise the
                                // controller DDR has no MAC Addresses property.
                                idracMacAddresses = wsmanProxyObj.getIdracMacAddresses(out statusStr);
                                if (idracMacAddresses != null && idracMacAddresses.Length > 0 &&
                                    string.IsNullOrEmpty(statusStr))
                                {
                                    ddrFileIdrac.DDRAddStringArray("MAC Addresses",
                                        idracMacAddresses,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                                }

                                // Get DriverPackVersion and DriversAvailableFor and add to ddr
                                statusStr = string.Empty;
                                // Trace: an attempt that returns drivers with no error adds them
                                // and leaves the loop. An attempt whose third output equals "OSD3"
                                // (ignoring case) waits 30 s and tries again. Any other failure
                                // records "Unknown" and stops at once.
                                for (retries_cnt = 0; retries_cnt < retries; retries_cnt++)
                                {
                                    // The third output fills the local platformGuid, which is
                                    // separate from the smbiosguid parameter and is only compared
                                    // against "OSD3".
                                    driversAvailableFor = wsmanProxyObj.runGetDriverPackInfo(
                                        out driverPackVersion,
                                        out statusStr, out platformGuid);
                                    // Success needs a non-empty array and an empty status. A
                                    // non-empty array that comes with an error counts as a
                                    // failure.
                                    if (driversAvailableFor != null && driversAvailableFor.Length > 0 &&
                                        string.IsNullOrEmpty(statusStr))
                                    {
                                        // Add Drivers Available for strings
                                        ddrFileIdrac.DDRAddStringArray("Drivers Available For",
                                            driversAvailableFor,
                                            128,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                                        // A missing version alongside a valid driver list is
                                        // written as "Unknown".
                                        if (!string.IsNullOrEmpty(driverPackVersion))
                                        {
                                            // Add pack version to ddr file
                                            ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            driverPackVersion,
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        }
                                        else
                                        {
                                            ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            "Unknown",
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        // Keep retrying while the driver pack information is still being prepared
                                        if (string.Compare(platformGuid, "OSD3", true) == 0)
                                        {
                                            // If every one of the 24 attempts reports "OSD3", the
                                            // loop ends after 24 × 30 s = 12 minutes without
                                            // adding any Driver Pack Version property.
                                            Thread.Sleep(30000);
                                            continue;
                                        }

                                        // On this path the DDR gets "Unknown" and the failure is
                                        // not retried.
                                        ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            "Unknown",
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        break;
                                    }
                                }

                                // The "Idrac-" prefix keeps the controller DDR's file name
                                // distinct from the System DDR's in the same inbox.
                                string ddrFileNameIdrac = "Idrac-" + hostName + ".ddr";

                                string ddrOutputPathIdrac = string.Format(ddrInboxLocInfo,
                                        ddrFileNameIdrac);

                                //Call the method to impersonate user calling the plugin
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                    "Impersonate user using: domain=" + impersonateParams[0] + ", user=" + impersonateParams[1]);

                                // impersonateUser takes the user first and the domain second,
                                // which is why index 1 comes before index 0. A name split on more
                                // than one backslash has its extra parts ignored.
                                runas.impersonateUser(impersonateParams[1], impersonateParams[0], sccmPassword);
                                try
                                {
                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                        "SMSRESGEN writing DDR to " + ddrOutputPath + ", IP Address:" + ipAddress);

                                    // The System DDR is written before the iDRAC DDR. If this write
                                    // throws, the iDRAC DDR is not written.
                                    ddrFile.DDRWrite(ddrOutputPath);

                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                        "SMSRESGEN writing DDR to " + ddrOutputPathIdrac + ", IP Address:" + ipAddress);

                                    // If this write throws, the System DDR has already been written.
                                    ddrFileIdrac.DDRWrite(ddrOutputPathIdrac);
                                }
                                finally
                                {
                                    //Revert to windows service user context, also when a write throws
                                    runas.impersonateUserUndo();
                                }

                                // This point is reached only when both DDR writes completed
                                // without throwing.
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "DDR write complete");
                                // statusStr may still hold error text from the driver-pack lookup.
                                // Clearing it keeps those non-fatal lookup errors out of the
                                // result.
                                statusStr = string.Empty;
                                // Leaving the loop here stops any further matching records from
                                // being processed.
                                break;
                            }
                            catch (Exception e)
                            {
                                // The message and the stack trace together become the returned
                                // status. The second DDR may or may not have been written,
                                // depending on which step threw.
                                statusStr = e.Message + e.StackTrace;
                                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                                    "SCCMProxy::ModifyHostUsingDDR() - Exception: " + statusStr);
                                // One failed record ends processing; there is no attempt on a
                                // later match.
                                break;
                            }
                        }
                        // With no matching record nothing is written, and the method still returns
                        // an empty string.
                        if (updateNotCompleted)
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                "SCCMProxy::ModifyHostUsingDDR(): Server possibly discovered with different Hostname");
                        }
                    }
                    else
                    {
                        // A null query result is the only case in this branch that returns an
                        // error.
                        statusStr = "Query returned NULL";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty,
                            "SCCMProxy::ModifyHostUsingDDR(): " + statusStr);
                    }
                }
                catch (SmsException ex)
                {
                    // Only SmsException is turned into a status here. Other exception types thrown
                    // by the query propagate to the caller.
                    statusStr = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty,
                        "SCCMProxy::ModifyHostUsingDDR() - Exception: " + ex.Message);
                }
            }
            else
            {
                // statusStr is empty on this path, so the log line and the returned value are both
                // empty.
                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                        "SCCMProxy::CreateNewHost():" + statusStr);
            }
            return statusStr;
        }

        /// <summary>
        /// This is the variant used by the import path. It writes ProvisioningMethod "Imported",
        /// adds CustomCollectionName and an empty OSName, and tolerates a null or empty
        /// Configuration Manager account name. When no SMS_R_System record matches, it falls back
        /// to CreateIdracDDR and reports that call's outcome. The collection argument is accepted
        /// but not used here.
        /// </summary>
        private static string ModifyHostUsingDDRForImportTorritixServers(string smbiosguid, string hostName, string[] hostMacAddresses, string ipAddress, string Model, string sccmHostName,
            string sccmUserName, SecureString sccmPassword, WSManProxy wsmanProxyObj, WqlConnectionManager connection, string collection, bool isLicensed, 
            string serviceTag, string nodeID, string customcollection, string customcollectionqueryid)
        {
            string statusStr = string.Empty;
            string siteCode = string.Empty;
            // The escaping matches the other method: backslashes are doubled before quotes are
            // escaped, so a'b becomes a\'b.
            string query = string.Format("SELECT * from SMS_R_System WHERE NetbiosName='{0}'",
                (hostName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));

            string idracSubnetMask = string.Empty;
            string driverPackVersion = string.Empty;
            string platformGuid = string.Empty;
            string[] idracMacAddresses = null;
            string[] driversAvailableFor = null;
            // This single entry fills the controller DDR's Resource Names property.
            string[] resourceNames = { "Torritix iDRAC" };
            // As in the other method, there are at most 24 driver-pack attempts and up to 12
            // minutes of waiting.
            uint retries = 24;
            uint retries_cnt = 0;

            //
            // Check for valid service tag.
            //
            if (!Utils.IsValidServiceTag(hostName))
            {
                // Failing validation returns before any query runs, so no DDR is written.
                statusStr = "Error: Invalid service tag provided";
                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                    "SCCMProxy::ModifyHostUsingDDR() - " + statusStr);
                return statusStr;
            }

            // statusStr is empty here, so only a null connection sends control to the else branch,
            // which returns an empty string.
            if (connection != null && string.IsNullOrEmpty(statusStr))
            {
                try
                {
                    // Get the doner record (the discovery record to copy from)
                    IResultObject doner = connection.QueryProcessor.ExecuteQuery(query);
                    // The flag stays true only when the query enumerates zero rows, and that is
                    // what triggers the CreateIdracDDR fallback.
                    bool updateNotCompleted = true;
                    if (doner != null)
                    {
                        // Only the first matching record is processed, because both the try and
                        // the catch end in break.
                        foreach (IResultObject result in doner)
                        {
                            updateNotCompleted = false;
                            // Get loads the full property set of the row from the provider.
                            result.Get();

                            try
                            {
                                // Get the site code from the current connection
                                siteCode = getSmsSiteCode(connection);

                                // The System DDR again keys on NetBIOS name and the host MAC
                                // addresses.
                                DDRFile ddrFile = new DDRFile("System", // Resource Type Name
                                    "CustomAgent",  // Agent Type
                                    siteCode); // Your SMS site code, will be normalized later.
                                ddrFile.DDRAddString("Netbios Name",
                                   hostName,
                                   64,
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY);
                                // The host MAC list is added as a key array, with a length limit
                                // of 64 per value.
                                ddrFile.DDRAddStringArray("MAC Addresses",
                                   hostMacAddresses,
                                   64,
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                                   DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                                // The inbox location is used as a format string whose {0} receives
                                // this file name.
                                string ddrFileName = hostName + ".ddr";

                                // Obtain the DDR inbox location
                                string ddrInboxLocInfo = getDDRInboxLocation(connection);
                                
                                // Appropriately create the full DDR inbox path
                                string ddrOutputPath = string.Format(ddrInboxLocInfo, ddrFileName);

                                //Impersonate the passed in user
                                ImpersonationV2 runas = new ImpersonationV2();

                                // An empty or null account gives two empty parts, and a name with
                                // no backslash an empty domain, so the indexing below cannot fail.
                                string[] impersonateParams = null;
                                // Trace: an account written as domain, backslash, user gives the
                                // domain in slot 0 and the user in slot 1; a bare user name gives
                                // an empty domain in slot 0.
                                if (!string.IsNullOrEmpty(sccmUserName))
                                {
                                    impersonateParams = sccmUserName.Contains("\\") ? sccmUserName.Split('\\') : new string[] { "", sccmUserName };
                                }
                                else
                                {
                                    impersonateParams = new string[] { "", "" };
                                }

                                //Create the DDR structure
                                DDRFile ddrFileIdrac = new DDRFile("iDRAC",  // Resource Type Name
                                    "CustomAgent",  // Agent Type
                                    siteCode); // Your SMS site code, will be normalized later.
                                // Host Name
                                ddrFileIdrac.DDRAddString("Netbios Name",
                                    hostName,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                                // "Imported" marks DDRs written by this path, in contrast to
                                // "Discovered" in the other method.
                                ddrFileIdrac.DDRAddString("ProvisioningMethod",
                                    "Imported",
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);

                                //Check for License
                                if (isLicensed)
                                {
                                    // Licensing is written as the string "Yes" or "No".
                                    ddrFileIdrac.DDRAddString("Licensed",
                                        "Yes",
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                                }
                                else
                                {
                                    ddrFileIdrac.DDRAddString("Licensed",
                                        "No",
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME);
                                }

                                ddrFileIdrac.DDRAddString("Computer Name",
                                    hostName,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                // A null service tag becomes an empty string, so the property is
                                // always present.
                                serviceTag = serviceTag == null ? string.Empty : serviceTag;
                                ddrFileIdrac.DDRAddString("Service Tag",
                                    serviceTag,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                // The null node ID is normalised through the parameter before
                                // being written, which has the same effect as the inline check in
                                // the other method.
                                nodeID = nodeID == null ? string.Empty : nodeID;
                                ddrFileIdrac.DDRAddString("Node ID",
                                    nodeID,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // IPMI Sensor Resource Names
                                ddrFileIdrac.DDRAddStringArray("Resource Names",
                                    resourceNames,
                                    128,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // Description
                                ddrFileIdrac.DDRAddString("Description",
                                    "Torritix iDRAC",
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);

                                // IP Address
                                ddrFileIdrac.DDRAddString("IP Addresses",
                                    ipAddress,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);

                                // The SMBIOS GUID arrives empty when it was missing or matched
                                // ZeroGUID, and in that case it is left out.
                                if (!string.IsNullOrEmpty(smbiosguid))
                                {
                                    // SMBIOSGUID
                                    ddrFileIdrac.DDRAddString("SMBIOS GUID",
                                        smbiosguid,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                }

                                // The model is null when no SystemView was read, and then it is
                                // left out.
                                if (!string.IsNullOrEmpty(Model))
                                {
                                    ddrFileIdrac.DDRAddString("Model",
                                        Model,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                }

                                // The property is named CustomCollectionName, but its value is
                                // customcollectionqueryid. It is written only when
                                // customcollection is non-empty, with a length limit of 128.
                                if (!string.IsNullOrEmpty(customcollection))
                                {
                                    ddrFileIdrac.DDRAddString("CustomCollectionName",
                                    customcollectionqueryid,
                                        128, 
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                }
                                // Subnet lookup errors are cleared, so they never become the
                                // result.
                                idracSubnetMask = wsmanProxyObj.getIdracSubnetMask(out statusStr);
                                if (string.IsNullOrEmpty(idracSubnetMask) || !string.IsNullOrEmpty(statusStr)){
                                    statusStr = string.Empty;
                                }
                                
                                // A non-empty mask is added even when the lookup also reported an
                                // error, because that error was just cleared.
                                if ((!string.IsNullOrEmpty(idracSubnetMask)) && (string.IsNullOrEmpty(statusStr)))
                                {
                                    // Add subnet mask to DDR
                                    ddrFileIdrac.DDRAddString("IP Subnets",
                                        idracSubnetMask,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_REPLACE);
                                }

                                // Get iDRAC mac addresses
                                statusStr = string.Empty;
                                // Controller MAC addresses are added only when the lookup returned
                                // some and reported no error.
                                idracMacAddresses = wsmanProxyObj.getIdracMacAddresses(out statusStr);
                                if (idracMacAddresses != null && idracMacAddresses.Length > 0 &&
                                    string.IsNullOrEmpty(statusStr))
                                {
                                    ddrFileIdrac.DDRAddStringArray("MAC Addresses",
                                        idracMacAddresses,
                                        64,
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY |
                                        DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                                }

                                // OSName is always written empty with the NAME2 flag. Only this
                                // variant adds it.
                                ddrFileIdrac.DDRAddString("OSName",
                                    String.Empty,
                                    64,
                                    DDRFile.DDRPropertyFlagsEnum.ADDPROP_NAME2);
                                
                                // Get DriverPackVersion and DriversAvailableFor and add to ddr
                                statusStr = string.Empty;
                                // Trace: the first attempt that returns drivers with no error adds
                                // them and leaves. An "OSD3" result waits 30 s and tries again.
                                // Any other failure writes "Unknown" and stops.
                                for (retries_cnt = 0; retries_cnt < retries; retries_cnt++)
                                {
                                    // The third output fills the local platformGuid, which is only
                                    // compared with "OSD3" and is unrelated to the smbiosguid
                                    // parameter.
                                    driversAvailableFor = wsmanProxyObj.runGetDriverPackInfo(
                                        out driverPackVersion,
                                        out statusStr, out platformGuid);
                                    if (driversAvailableFor != null && driversAvailableFor.Length > 0 &&
                                        string.IsNullOrEmpty(statusStr))
                                    {
                                        // Add Drivers Available for strings
                                        ddrFileIdrac.DDRAddStringArray("Drivers Available For",
                                            driversAvailableFor,
                                            128,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);

                                        // A valid driver list without a version is recorded as
                                        // "Unknown".
                                        if (!string.IsNullOrEmpty(driverPackVersion))
                                        {
                                            // Add pack version to ddr file
                                            ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            driverPackVersion,
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        }
                                        else
                                        {
                                            ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            "Unknown",
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        // If the loop count has not reached the retry count, then we still need to keep going
                                        // make sure we are not stuck in a faster then it can catch up loop here
                                        if (string.Compare(platformGuid, "OSD3", true) == 0)
                                        {
                                            // Twenty-four consecutive "OSD3" results end the loop
                                            // after 12 minutes with no Driver Pack Version
                                            // property.
                                            Thread.Sleep(30000);
                                            continue;
                                        }

                                        // Failures other than "OSD3" are not retried.
                                        ddrFileIdrac.DDRAddString("Driver Pack Version",
                                            "Unknown",
                                            64,
                                            DDRFile.DDRPropertyFlagsEnum.ADDPROP_NONE);
                                        break;
                                    }
                                }

                                // The prefix keeps the controller DDR's file name apart from the
                                // System DDR's in the shared inbox.
                                string ddrFileNameIdrac = "Idrac-" + hostName + ".ddr";

                                string ddrOutputPathIdrac = string.Format(ddrInboxLocInfo,
                                        ddrFileNameIdrac);

                                //Call the method to impersonate user calling the plugin
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                    "Impersonate user using: domain=" + impersonateParams[0] + ", user=" + impersonateParams[1]);

                                // impersonateUser takes the user first and the domain second. An
                                // empty account is passed through unchanged.
                                runas.impersonateUser(impersonateParams[1], impersonateParams[0], sccmPassword);
                                try
                                {
                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                        "SMSRESGEN writing DDR to " + ddrOutputPath + ", IP Address:" + ipAddress);

                                    // The System DDR goes first. An exception here skips the iDRAC DDR.
                                    ddrFile.DDRWrite(ddrOutputPath);

                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                        "SMSRESGEN writing DDR to " + ddrOutputPathIdrac + ", IP Address:" + ipAddress);

                                    // An exception here leaves the System DDR written.
                                    ddrFileIdrac.DDRWrite(ddrOutputPathIdrac);
                                }
                                finally
                                {
                                    //Revert to windows service user context, also when a write throws
                                    runas.impersonateUserUndo();
                                }

                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "DDR write complete");
                                // Clearing statusStr drops any leftover error from the driver-pack
                                // lookup, so a completed write always returns empty.
                                statusStr = string.Empty;
                                break;
                            }
                            catch (Exception e)
                            {
                                // The message and stack trace become the status, and the loop ends
                                // after the first record.
                                statusStr = e.Message + e.StackTrace;
                                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                                    "SCCMProxy::ModifyHostUsingDDR() - Exception: " + statusStr);
                                break;
                            }
                        }
                        if (updateNotCompleted)
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty,
                                "SCCMProxy::ModifyHostUsingDDR(): Server possibly discovered with different Hostname");

                            // Create IDRAC DDR 
                            bool ddrCreated = CreateIdracDDR(siteCode, hostName, 
                                ipAddress, smbiosguid, Model, resourceNames,
                                wsmanProxyObj, connection, 
                                sccmUserName, sccmPassword,
                                isLicensed, customcollection, customcollectionqueryid);
                            // The fallback builds a controller DDR alone for a server whose
                            // NetBIOS name matched no SMS_R_System record. Its boolean result
                            // alone decides the status returned from this branch.
                            if (ddrCreated)
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(hostName,
                                    "SCCMProxy::ModifyHostUsingDDR(): Create iDRAC DDR and copied successfully");
                                statusStr = string.Empty;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(hostName,
                                    "SCCMProxy::ModifyHostUsingDDR(): Create iDRAC DDR was not successful");
                                // This fixed text is what the import entry point returns and logs
                                // when the fallback fails.
                                statusStr =  "Create iDRAC DDR was not successful";
                            }                            
                        }                      
                    }
                    else
                    {
                        // A null query result is reported as an error. Zero rows is handled
                        // separately through the fallback.
                        statusStr = "Query returned NULL";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty,
                            "SCCMProxy::ModifyHostUsingDDR(): " + statusStr);
                    }
                }
                catch (SmsException ex)
                {
                    // Only site provider exceptions are caught here. Others propagate to
                    // CreateNewHostForImportTorritixServers, which catches them.
                    statusStr = "Exception:" + ex.Message;
                    // The status string carries the provider's message prefixed with "Exception:".
                    DLCUtilLogger.Instance.WriteServerError(string.Empty,
                        "SCCMProxy::ModifyHostUsingDDR() - Exception: " + ex.Message);
                }
            }
            else
            {
                // The null-connection path logs and returns an empty status.
                DLCUtilLogger.Instance.WriteServerError(string.Empty,
                        "SCCMProxy::CreateNewHost():" + statusStr);
            }
            // An empty value tells the import entry point that the DDR stage succeeded, and it
            // then sets isImportSuccess.
            return statusStr;
        }
    }
}

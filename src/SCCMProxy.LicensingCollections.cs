/*
 * Creates and maintains Configuration Manager collections for iDRAC-discovered servers, and
 * updates the discovery records of individual hosts. Every collection query joins SMS_R_SYSTEM to
 * SMS_R_iDRAC on SMBIOSGUID or NETBIOSNAME, so the parent collection named by
 * Resources.collectionNameAllTorritixLCControllers must exist before any subcollection can be
 * created under its ID. UpdateCollectionMembershipRuleForLicensing first resets the Licensed
 * property on every iDRAC record and polls until that attribute shows up in queries. Only then
 * does it swap the membership rules through UpdateCollectionRule and CreateNewRuleForCollection.
 * Queries are built by string concatenation, and every caller-supplied value is passed through
 * EscapeWqlValue first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using sccmutilities.Properties;
namespace sccmutilities
{
    public partial class SCCMProxy
    {
        /// <summary>
        /// Runs under the caller's Windows identity and holds a process-wide lock on the SCCMProxy
        /// type for the whole call. It creates the parent collection if it is missing and then an
        /// OS-specific child collection. If the parent is missing, it first waits for iDRAC
        /// discovery data to appear. It returns nothing; the outcome is visible only in the log.
        /// </summary>
        public static void createCollectionsForNonWindows(WqlConnectionManager conn, IPrincipal threadIdent, string collection, string OSName)
        {
            string errorString = string.Empty;
            bool fStatus = false;
            string parentCollectionID = string.Empty;
            string wmiQuery = "Select * from SMS_R_iDRAC";
            bool isCollectionPresent = false;
            // Retry budget: at most 30 polling rounds, each preceded by a 30000 ms (30 s) sleep.
            // The wait can therefore reach 15 minutes while the lock and the impersonation are
            // held.
            uint succesfulCollCreationRetryOuter = 30;
            uint succesfulCollCreationRetryInner = 0;
            int secondsToWaitForCollectionCreation = 30000;

            // threadIdent.Identity must be a WindowsIdentity; the cast on the next line throws
            // otherwise. Impersonate runs before the try block, so a failure there leaves nothing
            // to undo.
            Thread.CurrentPrincipal = threadIdent;
            WindowsIdentity wi = (WindowsIdentity)threadIdent.Identity;

            WindowsImpersonationContext windowsImp = wi.Impersonate();

            List<IResultObject> wmiIPMIResults;
            try
            {
                // Locking on typeof(SCCMProxy) serializes this method against any other code in
                // the process that locks on the same type object. This keeps two callers from
                // creating the same collections at once.
                Monitor.Enter(typeof(SCCMProxy));
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() - Acquired Lock" + DateTime.Now);

                // The slow path runs only when the parent collection is absent. The else branch
                // assumes the parent can be looked up by name right away.
                if (!doesCollectionExist(conn, Resources.collectionNameAllTorritixLCControllers))
                {
                    //Keep a retry count.
                    while (succesfulCollCreationRetryInner < succesfulCollCreationRetryOuter && !isCollectionPresent)
                    {
                        succesfulCollCreationRetryInner++;

                        // The sleep comes before the query, so even the first check waits 30 s.
                        Thread.Sleep(secondsToWaitForCollectionCreation);

                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers(), calling exeWmiQueryWrapper");
                        // The loop ends once SMS_R_iDRAC returns at least one instance with no
                        // error. isCollectionPresent tracks that condition, not whether a
                        // collection exists. After it turns true, collection creation is attempted
                        // in that same round, and the loop stops whatever the creation result is.
                        wmiIPMIResults = execWmiQueryWrapper(conn, wmiQuery, out errorString);
                        if (wmiIPMIResults != null && wmiIPMIResults.Count > 0 && String.IsNullOrEmpty(errorString))
                        {
                            isCollectionPresent = true;
                        }

                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, String.Format("SCCMProxy::createCollectionsForImportTorritixServers(), Collection Found={0}", isCollectionPresent));

                        //now check if coll. is present on SCCM 
                        if (conn != null && isCollectionPresent != false)
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createCollectionsForImportTorritixServers(), Calling CreateDynamicCollection"));
                            // The parent collection is created with "SMS00001" as its parent ID
                            // and a rule that matches every system with an iDRAC record. It
                            // receives no Licensed or OS filter.
                            fStatus = CreateDynamicCollectionForSCCM2012(conn, "SMS00001", Resources.collectionNameAllTorritixLCControllers, Resources.collectionCommentAllTorritixLCControllers,
                                true, string.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME)"), "11G_Parent_Rule", true, out errorString);

                            if (fStatus)
                            {
                                // The parent's ID is read back by name because
                                // CreateDynamicCollectionForSCCM2012 reports only success. The
                                // child is skipped if that lookup comes back empty or the child
                                // already exists.
                                parentCollectionID = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);

                                if (!string.IsNullOrEmpty(parentCollectionID) && !doesCollectionExist(conn, collection))
                                {
                                    // The child rule adds Licensed = "Yes" and a substring match
                                    // on OSName. The rule name strips spaces from OSName: "VMware
                                    // ESXi" gives "DLCI_VMwareESXi_OS_Rule".
                                    fStatus = CreateDynamicCollectionForSCCM2012(conn, parentCollectionID, collection, Resources.collectionCommentESXi, true,
                                        "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.Licensed= \""
                                        + "Yes" + "\"" + " AND SMS_R_iDRAC.OSName like '%" + EscapeWqlValue(OSName) + "%'", "DLCI_" + OSName.Replace(" ", String.Empty) + "_OS_Rule", true, out errorString);
                                }
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + errorString);
                            }
                        }
                        else
                        {
                            // Reached on every round where discovery returned nothing yet.
                            // errorString is overwritten each round, so only the last round's text
                            // survives.
                            errorString = "Either Connection Mgr param is NULL or Collection not yet created";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + errorString);
                        }
                    }
                }
                else
                {
                    // Fast path: the parent already exists, so no waiting is needed. Only the
                    // child is created, and only if a collection with that name is not already
                    // present.
                    parentCollectionID = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                    if (!string.IsNullOrEmpty(parentCollectionID))
                    {
                        if (!doesCollectionExist(conn, collection))
                        {
                            fStatus = CreateDynamicCollectionForSCCM2012(conn, parentCollectionID, collection, Resources.collectionCommentESXi,
                                        true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.Licensed= \"" + "Yes" + "\"" + " AND SMS_R_iDRAC.OSName like '%" + EscapeWqlValue(OSName) + "%'",
                                        "DLCI_" + OSName.Replace(" ", String.Empty) + "_OS_Rule", true, out errorString);

                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + "Creation of Subcollection" + collection + " Successful");
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + "Subcollection" + collection + " already exists.");
                        }

                    }

                }
            }
            finally
            {
                // Releases the lock first and then restores the original thread identity. Both run
                // on every exit path, including exceptions thrown inside the try block.
                Monitor.Exit(typeof(SCCMProxy));
                windowsImp.Undo();
            }
        }

        public static void RaiseStatusMessageInSCCM(string statusMsg, string componentName, string sccmHostName, string sccmUserName, System.Security.SecureString sccmPassword, StatusMessageType msgType, StatusMessageSeverity severity)
        {
        }

        public void RaiseStatusMessageInSCCM(string statusMsg, string componentName, string machineName, StatusMessageType msgType, StatusMessageSeverity severity)
        {

        }


        /// <summary>
        /// Lists the members of one collection as a map from the Name property to "Yes" or "No",
        /// taken from the IsClient flag. It returns null only when collectionID is null or empty.
        /// Otherwise it returns a dictionary, which is empty when the connection is missing, the
        /// query fails, or an SmsException is caught. errorString tells those cases apart.
        /// </summary>
        public Dictionary<string, string> GetTorritixSystemsForCollectionID(string collectionID, out string errorString)
        {
            if (String.IsNullOrEmpty(collectionID))
            {
                errorString = "Collection ID param is NULL";
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getHostNamesForCollectionID() " + errorString);
                return null;
            }
            Dictionary<string, string> torritixMachines = new Dictionary<string, string>();

            errorString = string.Empty;
            // The ID is escaped and placed inside single quotes. An ID such as AB'C becomes AB\'C,
            // so the quote cannot end the literal.
            string collMbrsQuery = String.Format("SELECT * FROM SMS_FullCollectionMembership WHERE CollectionID = '{0}'", EscapeWqlValue(collectionID));
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject queryResults = wqlconnection.QueryProcessor.ExecuteQuery(collMbrsQuery);
                    if (queryResults != null)
                    {
                        string hostName, isTorritixLCSvr;
                        foreach (IResultObject item in queryResults)
                        {
                            hostName = string.Empty;
                            isTorritixLCSvr = string.Empty;
                            // Get() loads the full instance so that the Name and IsClient
                            // properties can be read.
                            item.Get();
                            hostName = item["Name"].StringValue;
                            isTorritixLCSvr = (item["IsClient"].BooleanValue == true) ? "Yes" : "No";
                            // The indexer is used instead of Add, so a duplicate host name
                            // overwrites the earlier entry rather than throwing. The last member
                            // with that name wins.
                            torritixMachines[hostName] = isTorritixLCSvr;
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getHostNamesForCollectionID() -: " + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getHostNamesForCollectionID() - Exception: ", ex);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getHostNamesForCollectionID() - ConnMgr param is NULL");
            }


            return torritixMachines;
        }

        /// <summary>
        /// Create collection for Acquire License Utility
        /// </summary>
        /// <param name="siteServerName">The SCCM site server name</param>
        /// 
        public static void CreateCollectionForAcquireLicenseUtility(string siteServerName)
        {
            string errorString = string.Empty;
            try
            {
                // Connects to the named site server. Every creation step below depends on a
                // non-null connection; on failure only an info message is logged.
                WqlConnectionManager connection = Connect(siteServerName, string.Empty, null, out errorString);
                if (connection != null)
                {
                    string parentCollectionID = string.Empty;

                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Starting the collection creation..");

                    //Get the parent collection ID first
                    parentCollectionID = getCollectionID(connection, Resources.collectionNameAllTorritixLCControllers);

                    // All three subcollections are children of the parent collection. Without its
                    // ID nothing is created, and no retry or wait happens here.
                    if (!string.IsNullOrEmpty(parentCollectionID))
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Got the parent collection ID ", parentCollectionID);

                        if (!doesCollectionExist(connection, Resources.collectionNameImportTorritixServers))
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Creating the Torritix Imported Server collection now..");
                            // Each subcollection is created only if its name is not yet taken, so
                            // rerunning the method is harmless. The returned status and
                            // errorString from each create call are not checked; later calls
                            // overwrite errorString.
                            CreateDynamicCollectionForSCCM2012(connection, parentCollectionID, Resources.collectionNameImportTorritixServers, Resources.collectionCommentImportTorritixServers,
                            true, String.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.ProvisioningMethod= \"{0}\" AND SMS_R_iDRAC.Licensed= \"{1}\"",
                                "Imported", "Yes"), "11G_Torritix_Import_Servers", true, out errorString);
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Torritix Imported collection already exists");
                        }

                        // "OS Unknown" selects licensed iDRAC systems whose SMS_R_SYSTEM.Client is
                        // 0. The next block selects the same systems with Client = 1.
                        if (!doesCollectionExist(connection, Resources.collectionNameOSUnknown))
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Creating the Managed LC OS Unknown  collection now..");
                            CreateDynamicCollectionForSCCM2012(connection, parentCollectionID, Resources.collectionNameOSUnknown, Resources.collectionCommentOSUnknown,
                            true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"",
                                "11G_No_OS_Rule", true, out errorString);

                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Managed LC OS Unknown subcollection already exists");
                        }

                        if (!doesCollectionExist(connection, Resources.collectionNameOSDeployed))
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Creating the Managed LC OS Deployed  collection now..");
                            CreateDynamicCollectionForSCCM2012(connection, parentCollectionID, Resources.collectionNameOSDeployed, Resources.collectionCommentOSDeployed,
                            true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"",
                                "11G_OS_Rule", true, out errorString);
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Managed LC OS Deployed subcollection already exists");
                        }

                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Unable to get the parent collection ID..");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Unable to connect to the Site Server" + errorString);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed connection attempt, is logged and swallowed,
                // so the caller gets no failure signal.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method ", ex.Message, ex);
            }

        }

        /// <summary>
        /// Update the collection membership rule for Acquire License Utility
        /// </summary>
        public static string UpdateCollectionMembershipRuleForLicensing()
        {
            string errorString = string.Empty;
            try
            {
                // Connects with an empty server name, leaving the choice of site server to
                // Connect.
                WqlConnectionManager connection = Connect(String.Empty, string.Empty, null, out errorString);
                if (connection != null)
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Starting the update process..");
                    // The site code is needed by UpdatePropertyOfiDRAC for every host updated in
                    // the loop below.
                    string siteCode = getSmsSiteCode(connection);

                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Updating the iDRAC details now..");
                    string wmiOEMIDQuery = "Select * from SMS_R_iDRAC";
                    IResultObject resultsWmiQuery = connection.QueryProcessor.ExecuteQuery(wmiOEMIDQuery);
                    foreach (IResultObject item in resultsWmiQuery)
                    {
                        item.Get();

                        string devName = item["NetBIOSName"].StringValue;

                        // Writes Licensed = "No" for each iDRAC record, keyed by its NetBIOSName.
                        // A failure for one host is logged and the loop moves on to the next host.
                        if (!UpdatePropertyOfiDRAC(string.Empty, "Licensed", "No", devName,siteCode))
                        {
                            DLCUtilLogger.Instance.WriteServerError(devName, "Unable to update the DDR for the host");
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(devName, "Updated the DDR for the host");
                        }

                    }

                    //Wait till the licensed attribute is updated in SCCM.
                    int tryCount = 0;
                    // Polls up to 6 times with a 10 s sleep before each check, so the wait is 10
                    // to 60 s. If the attribute never appears, the loop still ends and the rule
                    // updates below run anyway.
                    bool isAvailable = false;
                    do
                    {
                        System.Threading.Thread.Sleep(10000);

                        isAvailable = CheckIfLicenseAttribAvailable(connection);

                        if (isAvailable)
                        {
                            break;
                        }

                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Licensed Attribute not available yet sleep and retry.. Retry # ", tryCount);
                        // tryCount is logged before the increment, so the messages count retries
                        // from 0 to 5.
                        tryCount++;

                    } while (tryCount < 6);
                    // The three rule updates that follow replace each collection's rule with a
                    // query filtering on Licensed = "Yes". Their error strings are concatenated
                    // into errorString, so it stays empty only if all three succeed.
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Updated the iDRAC details..");

                    //Update the Rule for the collections

                    //Managed OS Unknown collection
                    errorString = UpdateCollectionRule(connection, Resources.collectionNameOSUnknown, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"",
                                                "11G_No_OS_Rule");
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Updated the collection..", Resources.collectionNameOSUnknown);

                    //Managed OS Deployed collection
                    errorString += UpdateCollectionRule(connection, Resources.collectionNameOSDeployed, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"",
                                                "11G_OS_Rule");
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Updated the collection..", Resources.collectionNameOSDeployed);

                    //Torritix Imported servers collection
                    errorString += UpdateCollectionRule(connection, Resources.collectionNameImportTorritixServers, String.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.ProvisioningMethod= \"{0}\" AND SMS_R_iDRAC.Licensed= \"{1}\"",
                                                "Imported", "Yes"), "11G_Torritix_Import_Servers");
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Updated the collection..", Resources.collectionNameImportTorritixServers);

                    //Create the unlicensed collections as well
                    string parentCollectionID = getCollectionID(connection, Resources.collectionNameAllTorritixLCControllers);
                    DLCUtilLogger.Instance.WriteServerInfo(parentCollectionID, "Creating the Unmanaged collections now..");

                    // The two unlicensed collections are created under the same parent. Their rule
                    // text comes from resources, and the error from CreateSubCollection is
                    // collected but not added to the returned string.
                    if (!string.IsNullOrEmpty(parentCollectionID))
                    {
                        string subCollectionError;
                        // Each is created only when missing, so a second run leaves existing
                        // unmanaged collections untouched.
                        if (!doesCollectionExist(connection, Resources.collectionNameUnManagedOSUknown))
                        {
                            CreateSubCollection(connection, parentCollectionID, Resources.collectionNameUnManagedOSUknown, Resources.collectionCommentOSUnknown,
                            true, Resources.sCollRuleUnmanagedOSUnknown, "11G_No_OS_Rule_NoLicense", true, out subCollectionError);

                            DLCUtilLogger.Instance.WriteServerInfo(parentCollectionID, "Created the Unmanaged OS unknown collection successfully..");
                        }

                        if(!doesCollectionExist(connection, Resources.collectionNameUnManagedOSDeployed))
                        {
                            CreateSubCollection(connection, parentCollectionID, Resources.collectionNameUnManagedOSDeployed, Resources.collectionCommentOSDeployed,
                            true, Resources.sCollRuleUnmanagedOSDeployed, "11G_OS_Rule_NoLicense", true, out subCollectionError);

                            DLCUtilLogger.Instance.WriteServerInfo(parentCollectionID, "Created the Unmanaged OS deployed collection successfully..");
                        }
                    }

                }
                else
                {
                    errorString = "Connection cannot be established to the Site server";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, errorString);
                }
            }
            catch (SmsException ex)
            {
                // Only SmsException is caught here. Any other exception type propagates to the
                // caller.
                errorString = "Exception:" + ex.Message;
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method ", ex.Message, ex);
            }
            // Empty means every step reported success. Otherwise the string holds the connection
            // message, the exception text, or the concatenated rule-update errors.
            return errorString;
        }

        /// <summary>
        /// Returns true as soon as any SMS_R_iDRAC instance has a non-empty Licensed value. It
        /// returns false if none does, or if the query throws, since the exception is logged and
        /// swallowed.
        /// </summary>
        private static bool CheckIfLicenseAttribAvailable(WqlConnectionManager connection)
        {
            bool status = false;

            try
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Getting the iDRAC details now..");
                string wmiOEMIDQuery = "Select * from SMS_R_iDRAC";
                IResultObject resultsWmiQuery = connection.QueryProcessor.ExecuteQuery(wmiOEMIDQuery);
                foreach (IResultObject item in resultsWmiQuery)
                {
                    item.Get();

                    // devName actually holds the Licensed property value, not a device name.
                    string devName = item["Licensed"].StringValue;

                    if (!String.IsNullOrEmpty(devName))
                    {
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Found the Licensed attribute and its value is ", devName);
                        status = true;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method ", ex.Message, ex);
            }

            return status;
        }

        /// <summary>
        /// Update Collection Rule
        /// </summary>
        /// <param name="connection">The SCCM site server connection object</param>
        /// <param name="collectionName">The collection name</param>
        /// <param name="query">The membership rule query</param>
        /// <param name="ruleName">The rule name</param>
        /// 
        private static string UpdateCollectionRule(WqlConnectionManager connection, string collectionName, string query, string ruleName)
        {
            // Returns an empty string on success. On failure it returns the error text, which may
            // combine a delete error with an add error.
            string error = string.Empty;
            try
            {
                // Get the collection object from the collection name
                IResultObject collObj = GetCollectionObjectFromCollectionName(connection, collectionName);

                // A null collection object means no collection matched the name. In that case no
                // rule is touched.
                if (collObj != null)
                {
                    // get all the collection rules of type SMS_CollectionRuleQuery
                    List<IResultObject> Rules = collObj.GetArrayItems("CollectionRules");
                    IResultObject oldRule = null;

                    // Iterate through all the collection rules to get to the one that needs to be deleted
                    foreach (IResultObject Rule in Rules)
                    {
                        // String.Compare with two arguments is case-sensitive. The loop stops at
                        // the first rule whose name matches exactly, so only one rule is removed
                        // even if several share that name.
                        if (String.Compare(Rule["RuleName"].StringValue, ruleName) == 0)
                        {
                            oldRule = Rule;
                            break;
                        }
                    }

                    // If not old rule found then no need to remove that collection rule 
                    if (oldRule != null)
                    {
                        Dictionary<string, object> operationParams = new Dictionary<string, object>();
                        operationParams.Add("collectionRule", oldRule);
                        // The old rule is deleted before the new one is added, so a rerun does not
                        // leave two rules with the same name. The add below runs even when the
                        // delete fails, and the delete error is kept.
                        IResultObject result = collObj.ExecuteMethod("DeleteMembershipRule", operationParams);

                        if (result == null)
                        {
                            error = "Unable to remove the current membership rule for collection " + collectionName;
                            DLCUtilLogger.Instance.WriteServerError(string.Empty, error);
                        }
                    }

                    // Create a new rule and add it to the collection
                    string addError;
                    // The new rule is added whether or not an old rule was found. If no old rule
                    // existed, this simply appends a new rule.
                    CreateNewRuleForCollection(connection, collObj, query, ruleName, out addError);
                    error += addError;
                }
                else
                {
                    error = "Unable to get the collection object for the collection " + collectionName;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, error);
                }

            }
            catch (Exception ex)
            {
                error = "Exception:" + ex.Message;
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method ", ex.Message, ex);
            }

            return error;
        }

        /// <summary>
        /// Create new rule for collection
        /// </summary>
        /// <param name="connection">The SCCM site server connection object</param>
        /// <param name="collObj">The collection object</param>
        /// <param name="query">The membership rule query</param>
        /// <param name="ruleName">The rule name</param>
        /// <param name="errorString">The error string if any error is encountered</param>
        /// 
        private static void CreateNewRuleForCollection(WqlConnectionManager connection, IResultObject collObj, string query, string ruleName, out string errorString)
        {
            // Adds one SMS_CollectionRuleQuery rule to collObj and requests a membership refresh.
            // If CreateInstance returns null, nothing is added and errorString stays empty.
            errorString = string.Empty;

            // Create a new rule
            IResultObject RuleObj = connection.CreateInstance("SMS_CollectionRuleQuery");

            if (RuleObj != null)
            {
                // Both values must be set before AddMembershipRule, which receives the whole rule
                // object under the "collectionRule" key.
                RuleObj["QueryExpression"].StringValue = query;
                RuleObj["RuleName"].StringValue = ruleName;

                Dictionary<string, object> operationParams = new Dictionary<string, object>();
                operationParams.Add("collectionRule", RuleObj);

                // add the new membership rule to the collection
                IResultObject result = collObj.ExecuteMethod("AddMembershipRule", operationParams);

                // A null result from ExecuteMethod is treated as failure. The method returns
                // before the refresh, so no refresh is requested for a rule that was not added.
                if (result == null)
                {
                    errorString = "Unable to add membership rule for collection " + Resources.collectionNameOSDeployed;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, errorString);
                    return;
                }

                //Refresh the collection
                Dictionary<string, object> refreshParam = new Dictionary<string, object>();
                // Only this collection is re-evaluated, not its subcollections. The refresh result
                // is not checked.
                refreshParam.Add("IncludeSubCollections", false);
                collObj.ExecuteMethod("RequestRefresh", refreshParam);

                errorString = string.Empty;
            }
        }

        private static IResultObject GetCollectionObjectFromCollectionName(WqlConnectionManager connection, string collectionName)
        {
            // Returns null when no collection has the name. If several match, the loop keeps the
            // last one enumerated.
            IResultObject result = null;

            // Get the collection from the collection name
            string query = string.Format("Select * from SMS_Collection WHERE Name='{0}'", EscapeWqlValue(collectionName));
            IResultObject results = connection.QueryProcessor.ExecuteQuery(query);

            // Get() runs on each match so the returned object carries lazy properties such as
            // CollectionRules, which UpdateCollectionRule reads.
            foreach (IResultObject collection in results)
            {
                collection.Get();
                result = collection;
            }

            return result;
        }

        public static bool UpdateServerIP(string sccmHostName, string[] IPAddresses, string hostName, string siteCode)
        {
            // Writes a discovery data record that sets the IP Addresses array for one host, keyed
            // by its NetBIOS name, into the site server's DDR inbox. It returns true only when the
            // file was written; every failure, including exceptions, is logged and yields false.
            bool fStatus = false;
            try
            {
                string errorString = string.Empty;
                //Get Resource from SMS_R_System, get rsource ID and resource Type
                //Construct query using ID and Type and Name to write DDR file
                //Copy result of DDR file in inbox to sitecode.
                WqlConnectionManager conn = Connect(sccmHostName, string.Empty, null, out errorString);
                // A connection that comes back with a non-empty errorString is also treated as a
                // failure.
                if (conn != null && String.IsNullOrEmpty(errorString))
                {
                    string wqlCommand = String.Format("Select * from SMS_R_System where NetbiosName = '{0}'", EscapeWqlValue(hostName));
                    IResultObject resultObj = conn.QueryProcessor.ExecuteQuery(wqlCommand);
                    IResultObject res = null;
                    if (resultObj != null)
                    {
                        // Only the first SMS_R_System instance with the given NetbiosName is used.
                        // The lookup just confirms the host is known; its properties are not
                        // copied into the DDR.
                        foreach (IResultObject obj in resultObj)
                        {
                            obj.Get();
                            res = obj;
                            break;
                        }
                        if (res != null)
                        {
                            res.Get();
                            // The DDR carries "Netbios Name" as the key property and the IP list
                            // as an array property, under the "CustomAgent" agent name and the
                            // given site code.
                            smsclictr.automation.DDRFile ddrFile = new smsclictr.automation.DDRFile("System", "CustomAgent", siteCode);
                            ddrFile.DDRAddString("Netbios Name", hostName, 64, smsclictr.automation.DDRFile.DDRPropertyFlagsEnum.ADDPROP_KEY);
                            ddrFile.DDRAddStringArray("IP Addresses", IPAddresses, 64, smsclictr.automation.DDRFile.DDRPropertyFlagsEnum.ADDPROP_ARRAY);
                            string ddrFileName = hostName + ".ddr";
                            string smsInboxPath = getDDRInboxLocation(conn);
                            if (!String.IsNullOrEmpty(smsInboxPath))
                            {
                                // The inbox location is used as a format string, and its {0}
                                // placeholder receives the file name. For host "SRV1" that is
                                // "SRV1.ddr". Without a placeholder, the path is used unchanged.
                                String path = String.Format(smsInboxPath, ddrFileName);
                                DLCUtilLogger.Instance.WriteServerInfo(hostName, "UpdateServerIP: Writing the DDR to the path " + path);
                                ddrFile.DDRWrite(path);
                                fStatus = true;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(hostName, "UpdateServerIP: Unable to get the DDR path");
                            }
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerError(hostName, "UpdateServerIP: Unable to get the SMS_R_System instance");
                        }

                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerError(hostName, "UpdateServerIP: Unable to get the resource ID");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(hostName, "UpdateServerIP: Unable to connect to the SCCM site server");
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(hostName, "UpdateServerIP: Exception while updating IP", ex);
            }
            // fStatus is set only right after DDRWrite returns, so an exception thrown while
            // writing leaves it false.
            return fStatus;
        }

        /// <summary>
        /// Makes a value safe to place inside a quoted WQL literal. Null or empty input is returned
        /// as it is.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backslashes are doubled first, so the backslashes added for quotes are not doubled
            // again. For example, a\b'c becomes a\\b\'c, and a double quote becomes \".
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
}

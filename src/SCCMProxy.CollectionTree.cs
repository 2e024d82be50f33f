/*
 * Manages Configuration Manager collections and site settings over WQL for SCCMProxy. The
 * collection builders impersonate the caller's Windows identity and take the lock on
 * typeof(SCCMProxy). They then build a tree under SMS00001: a parent collection that joins
 * SMS_R_SYSTEM to SMS_R_iDRAC, then licensed or unlicensed OS subcollections, and for imports a
 * custom subcollection. Building the parent waits in a polling loop until SMS_R_iDRAC returns
 * rows. The builders query through execWmiQueryWrapper, which hands back a list and an error
 * string instead of throwing SmsException. Caller values spliced into WQL text here go through
 * EscapeWqlString.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using sccmutilities.Properties;
using utils;
using smsclictr.automation;

using DLC.ConfigUtility.Common;
using RBAC = Microsoft.ConfigurationManagement;

namespace sccmutilities
{
    public partial class SCCMProxy
    {
        /// <summary>
        /// Writes the share name and path onto the SMS_Torritix_OOBConfig_Settings instance with
        /// ResourceID=1. errorString is set only when the instance connection is null. A missing
        /// settings instance is not reported and leaves errorString empty.
        /// </summary>
        public void setIsoShareInfo(string shareName, string sharePath, out string errorString)
        {
            errorString = string.Empty;

            // The query goes through DLCIWMIConnector for the site server of wqlconnection, not
            // through wqlconnection itself, so this null check only guards the GetSiteServerName
            // call.
            if (wqlconnection != null)
            {
                string sQuery = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";
                ManagementObjectCollection oMOC = utils.DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(wqlconnection)).GetInstances(sQuery);
                if (oMOC != null && oMOC.Count > 0)
                {
                    // Each matching instance gets both properties, and Put() writes it back at
                    // once, so with several matches each one is saved in turn.
                    foreach (ManagementObject oMO in oMOC)
                    {
                        oMO["ShareName"] = shareName;
                        oMO["SharePath"] = sharePath;
                        oMO.Put();                        
                    }
                }
            }
            else
            {
                // Reported both in the out parameter and in the debug log, so callers that ignore
                // errorString can still find the cause in the log.
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setIsoShareInfo() " + errorString);
            }
        }

        /// <summary>
        /// Convenience overload that opens its own connection from host, user and SecureString
        /// password, then delegates to the connection-based overload. When Connect returns null,
        /// its errorString is kept for the caller and nothing is deleted.
        /// </summary>
        public static void deleteCollection(string sccmHostName, string sccmUserName, SecureString sccmPassword, string collectionId, out string errorString)
        {
            errorString = string.Empty;
            // Connect fills errorString on failure; the value is reused in the log line below
            // rather than overwritten.
            Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager conn = SCCMProxy.Connect(sccmHostName, sccmUserName, sccmPassword, out errorString);
            if (conn != null)
            {
                // The callee resets errorString first, so after a successful connect only the
                // deletion result is returned.
                deleteCollection(conn, collectionId, out errorString);
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::deleteCollection() - Connect() NULL : " + errorString);
            }
        }

        /// <summary>
        /// Looks the collection up by its object path key and deletes it. An ID with no matching
        /// instance is not treated as an error and leaves errorString empty. Only SmsException is
        /// caught; other exceptions reach the caller.
        /// </summary>
        public static void deleteCollection(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager connection, string collectionIDToDelete, out string errorString)
        {
            errorString = string.Empty;
            try
            {
                // The ID is escaped because it sits inside a single-quoted key. For example, a
                // value containing a quote such as AB'C becomes AB\'C and cannot close the literal
                // early.
                IResultObject collection = connection.GetInstance("SMS_Collection.CollectionID='" + EscapeWqlString(collectionIDToDelete) + "'");
                // Delete is only logged as done when the instance exists, so the info log is a
                // record of actual deletions.
                if (collection != null)
                {
                    collection.Delete();
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::deleteCollection() - Deleted collection: " + collectionIDToDelete);
                }
            }
            catch (SmsException e)
            {
                // Both the out string and the debug log carry the provider message, so the caller
                // needs no try/catch of its own.
                errorString = "Failed to delete collection: Error " + e.Message;
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::deleteCollection() - " + errorString);
            }
        }

        /// <summary>
        /// Builds the collections for imported servers. When the parent is missing, it polls
        /// SMS_R_iDRAC until rows appear, creates the parent under SMS00001, then creates the
        /// licensed import subcollection or the two unlicensed OS subcollections. When the parent
        /// already exists, only the subcollections are considered. errorString is local, so
        /// failures only reach the debug log.
        /// </summary>
        public static void createCollectionsForImportTorritixServers(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager conn, IPrincipal threadIdent, string collection, bool isLicensed)
        {
            string errorString = string.Empty;
            bool bOutcome = false;
            string collectionId = string.Empty;
            string queryString = "Select * from SMS_R_iDRAC";
            bool collectionFound = false;
            // Up to 30 tries with 30000 ms sleeps give at most 900 seconds, that is 15 minutes, of
            // waiting before the method gives up silently.
            uint retryCount = 30;
            uint retry = 0;
            int retryWait = 30000; //msec

            // The lock is reentrant for the same thread, so InitiateImportColletionCreation can
            // call this while already holding it. Other threads block for the whole wait,
            // including every sleep.
            lock (typeof(SCCMProxy))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty,"SCCMProxy::createCollectionsForImportTorritixServers() - Acquired Lock"+DateTime.Now.ToString());
                // The parent's absence is what triggers the polling path. Once it exists, the else
                // branch below skips the wait entirely.
                if (!doesCollectionExist(conn, Resources.collectionNameAllTorritixLCControllers))
                {
                    // The loop ends on the first try that sees rows, whether or not the creation
                    // that follows succeeds, so a failed creation is not retried.
                    while ((retry < retryCount) && (!collectionFound))
                    {
                        ++retry;
                        // The sleep comes before the query, so even the first check happens 30
                        // seconds after the call.
                        System.Threading.Thread.Sleep(retryWait);
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers(), calling exeWmiQueryWrapper");
                        List<IResultObject> oResults = execWmiQueryWrapper(conn, queryString, out errorString);
                        // An SmsException inside the wrapper yields an empty list plus a message.
                        // Both the count and the message are checked, so a partial failure counts
                        // as not found.
                        if (oResults != null && oResults.Count > 0 && string.IsNullOrEmpty(errorString))
                        {
                            collectionFound = true;
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createCollectionsForImportTorritixServers(), Collection Found={0}", collectionFound));
                        // When conn is null the wrapper returns an empty list, so collectionFound
                        // stays false and this else path is taken on every try until the retries
                        // run out.
                        if (conn != null && collectionFound != false)
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createCollectionsForImportTorritixServers(), Calling CreateDynamicCollection"));

                            // The parent's rule joins systems to SMS_R_iDRAC rows by matching
                            // either SMBIOSGUID or NETBIOSNAME, so a machine appears if either
                            // identifier lines up.
                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, "SMS00001", Resources.collectionNameAllTorritixLCControllers, Resources.collectionCommentAllTorritixLCControllers, true, string.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME)"), "11G_Parent_Rule",true,out errorString);

                            if (bOutcome)
                            {
                                // The parent's ID is looked up by name after creation because the
                                // subcollections must be attached under it rather than under
                                // SMS00001.
                                collectionId = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                                if (!string.IsNullOrEmpty(collectionId))
                                {
                                    // Licensed imports get one subcollection named by the caller.
                                    // Unlicensed ones get the shared unmanaged OS Unknown and OS
                                    // Deployed pair.
                                    if (isLicensed)
                                    {
                                        if (!(doesCollectionExist(conn, collection)))
                                        {
                                            // Members are limited to SMS_R_iDRAC rows with
                                            // ProvisioningMethod "Imported" and Licensed "Yes".
                                            // The two values are fixed strings, so no escaping is
                                            // needed.
                                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, collection, Resources.collectionCommentImportTorritixServers, true, string.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.ProvisioningMethod= \"{0}\" AND SMS_R_iDRAC.Licensed= \"{1}\"", "Imported", "Yes"), "11G_Torritix_Import_Servers",true,out errorString);
                                        }
                                    }
                                    else
                                    {
                                        // Only the OS Unknown name is checked. Both unmanaged
                                        // subcollections are created together when it is absent
                                        // and both skipped when it exists.
                                        if (!(doesCollectionExist(conn, Resources.collectionNameUnManagedOSUknown)))
                                        {
                                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSUknown, Resources.collectionNameUnManagedOSUknown, true, Resources.sCollRuleUnmanagedOSUnknown, "11G_No_OS_Rule_NoLicense", true, out errorString);

                                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSDeployed, Resources.collectionNameUnManagedOSDeployed, true, Resources.sCollRuleUnmanagedOSDeployed, "11G_OS_Rule_NoLicense", true, out errorString);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + errorString);
                            }
                        }
                        else
                        {
                            // This message is also logged when conn is valid but no SMS_R_iDRAC
                            // rows exist yet, which is the normal case while waiting.
                            errorString = "Either Connection Mgr param is NULL or Collection not yet created";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() " + errorString);
                        }
                    }
                }
                else //All Torritix LC Controllers Collection exists already 
                {
                    // The parent exists, so no polling happens. An empty ID from getCollectionID
                    // skips all subcollection work without logging.
                    collectionId = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                    if (!string.IsNullOrEmpty(collectionId))
                    {
                        if (isLicensed)
                        {
                            if (!(doesCollectionExist(conn, collection)))
                            {
                                // Same rule as in the polling branch. The info line that follows
                                // is written after the call without reading bOutcome.
                                bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, collection, Resources.collectionCommentImportTorritixServers, true, string.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.ProvisioningMethod= \"{0}\" AND SMS_R_iDRAC.Licensed= \"{1}\"", "Imported", "Yes"), "11G_Torritix_Import_Servers",true,out errorString);
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() Creation of Subcollection"+collection+" Successful");
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() Subcollection" +collection+" already exists.");
                            }
                        }
                        else
                        {
                            // Same pairing as above: one existence check on OS Unknown gates
                            // creation of both unmanaged subcollections.
                            if (!(doesCollectionExist(conn, Resources.collectionNameUnManagedOSUknown)))
                            {
                                bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSUknown, Resources.collectionNameUnManagedOSUknown, true, Resources.sCollRuleUnmanagedOSUnknown, "11G_No_OS_Rule_NoLicense", true, out errorString);

                                bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSDeployed, Resources.collectionNameUnManagedOSDeployed, true, Resources.sCollRuleUnmanagedOSDeployed, "11G_OS_Rule_NoLicense", true, out errorString);

                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCollectionsForImportTorritixServers() Creation of Subcollection" +collection+ " Successful");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one custom subcollection under the existing parent. Its members are imported
        /// SMS_R_iDRAC rows whose CustomCollectionName equals customcollectionqueryid. Nothing is
        /// created when the parent's ID cannot be found. Any exception is caught and only logged,
        /// so callers see no failure.
        /// </summary>
        private static void CreateCustomCollections(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager conn, string customcollection, string customcollectionqueryid)
        {
            string errorString = string.Empty;
            string collectionIdString = string.Empty;
            try
            {
                    // The custom collection is always parented under the All Torritix LC
                    // Controllers collection, so that parent must already exist, normally from
                    // createCollectionsForImportTorritixServers.
                    collectionIdString = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                    if (!string.IsNullOrEmpty(collectionIdString))
                    {
                        if (!(doesCollectionExist(conn, customcollection)))
                        {
                            // The query ID is escaped because it lands inside a double-quoted WQL
                            // literal. The rule name gets customcollection appended, so each
                            // custom collection gets its own rule name.
                            SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionIdString, customcollection, Resources.collectionCommentImportTorritixServers, true, string.Format("Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_iDRAC.ProvisioningMethod= \"{0}\" AND SMS_R_iDRAC.CustomCollectionName= \"{1}\"", "Imported", EscapeWqlString(customcollectionqueryid)), "Torritix_Custom_Collection_" + customcollection,true,out errorString);
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCustomCollectionsForImportTorritixServers() Creation of Subcollection" +customcollection + " Successful");
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createCustomCollectionsForImportTorritixServers() Subcollection" + customcollection + " already exists.");
                        }
                    }
                
            }
            catch (Exception e)
            {
                // The catch covers every exception type, unlike the SmsException-only handlers
                // elsewhere, so a bad parameter here never propagates.
                errorString = "Failed to create collection: Error " + e.Message;
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateCustomCollections() - " + errorString);

            }
        }

        /// <summary>
        /// Waits on mre before running under the caller's impersonated identity. It then builds the
        /// import tree when the named collection is missing or the import is unlicensed, and adds
        /// the custom subcollection only when isImportSuccess is set.
        /// </summary>
        private static void InitiateImportColletionCreation(WqlConnectionManager conn, IPrincipal threadIdent, string collection, bool isLicensed, string customcollection,string customcollectionqueryid)
        {
            // Blocks this thread until mre is signalled, so none of the collection work starts
            // before that.
            mre.WaitOne();
            // The principal is set and impersonation started before the lock, so the collection
            // calls run under the caller's Windows account.
            Thread.CurrentPrincipal = threadIdent;
            WindowsIdentity identity = (WindowsIdentity)threadIdent.Identity;
            // The cast requires threadIdent.Identity to be a WindowsIdentity. Another identity
            // type throws here, before the try, so no Undo is needed.
            WindowsImpersonationContext impersonationContext = identity.Impersonate();
            try
            {
            // Taken again inside createCollectionsForImportTorritixServers on the same thread,
            // which is allowed because the monitor is reentrant.
            lock (typeof(SCCMProxy))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::InitiateImportColletionCreation() - Acquired Lock" + DateTime.Now.ToString());
                // Unlicensed calls always go through, because the unlicensed subcollections use
                // fixed resource names, not the caller's collection name.
                if (!doesCollectionExist(conn, collection) || !isLicensed)
                {
                    createCollectionsForImportTorritixServers(conn, threadIdent, collection, isLicensed);
                }

                // isImportSuccess is shared state read under the lock. When it is false, the
                // custom collection is skipped but the import tree above may still have been
                // built.
                if (isImportSuccess)
                {
                    // CreateCustomCollections checks existence again itself, so this outer check
                    // only saves its parent lookup.
                    if (!doesCollectionExist(conn, customcollection))
                    {
                        CreateCustomCollections(conn, customcollection, customcollectionqueryid);
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::InitiateImportColletionCreation () - Custom collection creation skipped as server is failed to import" + DateTime.Now.ToString());

                }
            }
            }
            finally
            {
                // Undone also when the work inside the lock throws.
                impersonationContext.Undo();
            }
        }

        /// <summary>
        /// Builds the general tree, not the import one. When the parent is missing, it polls
        /// SMS_R_iDRAC and creates it, then licensed OS Unknown and OS Deployed subcollections or
        /// the unmanaged pair. When the parent exists, each licensed subcollection is checked and
        /// created separately.
        /// </summary>
        public static void createTorritixCollections(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager conn, IPrincipal threadIdent,bool isLicensed)
        {
            string errorString = string.Empty;
            bool bOutcome = false;
            string collectionId = string.Empty;
            string queryString = "Select * from SMS_R_iDRAC";
            bool collectionFound = false;
            uint retryCount = 30;
            uint retry = 0;
            int retryWait = 30000; //msec

            // Impersonation starts before the try, and the finally below undoes it on every exit
            // path, including exceptions from inside the lock.
            Thread.CurrentPrincipal = threadIdent;
            WindowsIdentity identity = (WindowsIdentity)threadIdent.Identity;
            WindowsImpersonationContext impersonationContext = identity.Impersonate();

            try
            {
            // Shares the lock with the import builders, so general and import collection creation
            // never run at the same time within this process.
            lock (typeof(SCCMProxy))
            {
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createTorritixCollections() - Acquired Lock" + DateTime.Now.ToString());
                // Same polling scheme as the import method: up to 30 tries, 30 seconds apart,
                // sleep first.
                if (!doesCollectionExist(conn, Resources.collectionNameAllTorritixLCControllers))
                {
                    // Leaves on the first try that finds rows, even if creating the parent then
                    // fails.
                    while ((retry < retryCount) && (!collectionFound))
                    {
                        ++retry;
                        System.Threading.Thread.Sleep(retryWait);
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createTorritixCollections(), calling exeWmiQueryWrapper");
                        List<IResultObject> oResults = execWmiQueryWrapper(conn, queryString, out errorString);
                        if (oResults != null && oResults.Count > 0 && string.IsNullOrEmpty(errorString))
                        {
                            collectionFound = true;
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createTorritixCollections(), Collection Found={0}", collectionFound));
                        if (conn != null && collectionFound != false)
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createTorritixCollections(), Calling CreateDynamicCollection"));

                            // The rule text is passed directly rather than through string.Format
                            // because it has no placeholders.
                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, "SMS00001", Resources.collectionNameAllTorritixLCControllers, Resources.collectionCommentAllTorritixLCControllers, true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME)","11G_Parent_Rule",true,out errorString);

                            if (bOutcome)
                            {
                                collectionId = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                                if (!string.IsNullOrEmpty(collectionId))
                                {

                                    // In this polling branch the licensed subcollections are
                                    // created without existence checks, because the parent was
                                    // only just created.
                                    if (isLicensed)
                                    {
                                        // SMS_R_SYSTEM.Client=0 selects licensed machines with no
                                        // client, the OS Unknown group. The next call uses
                                        // Client=1 for OS Deployed, so the two sets do not
                                        // overlap.
                                        bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameOSUnknown, Resources.collectionCommentOSUnknown, true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"", "11G_No_OS_Rule",true,out errorString);

                                        bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameOSDeployed, Resources.collectionCommentOSDeployed, true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"", "11G_OS_Rule",true,out errorString);

                                    }
                                    else
                                    {
                                        // The unlicensed pair is gated on the OS Unknown name
                                        // alone, as in the import method.
                                        if (!(doesCollectionExist(conn, Resources.collectionNameUnManagedOSUknown)))
                                        {
                                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSUknown, Resources.collectionNameUnManagedOSUknown, true, Resources.sCollRuleUnmanagedOSUnknown, "11G_No_OS_Rule_NoLicense", true, out errorString);

                                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSDeployed, Resources.collectionNameUnManagedOSDeployed, true, Resources.sCollRuleUnmanagedOSDeployed, "11G_OS_Rule_NoLicense", true, out errorString);
                                        }
                                    }

                                }
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createTorritixCollections() " + errorString);
                            }
                        }
                        else
                        {
                            errorString = "Either Connection Mgr param is NULL or Collection not yet created";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createTorritixCollections() " + errorString);
                        }
                    }
                }
                else //All Torritix LC Controllers Collection exists already 
                {
                    // Unlike the import method, the empty-ID check sits inside the licensed
                    // branch. The unlicensed branch below may run with an empty collectionId.
                    collectionId = getCollectionID(conn, Resources.collectionNameAllTorritixLCControllers);
                    if (isLicensed)
                    {
                        if (!string.IsNullOrEmpty(collectionId))
                        {
                            // Each licensed subcollection is checked on its own, so a tree with
                            // only one of the two gets the missing one added.
                            if (!(doesCollectionExist(conn, Resources.collectionNameOSUnknown)))
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createTorritixCollections() - Torritix collection already exists creating only OS Unknown subcollection");
                                bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameOSUnknown, Resources.collectionCommentOSUnknown, true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=0 AND SMS_R_iDRAC.Licensed= \"Yes\"", "11G_No_OS_Rule",true,out errorString);
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createTorritixCollections() - Torritix collection already exists creating only OS Unknown subcollection, but it already exists");
                            }

                            // Checked independently of the OS Unknown result above; both checks
                            // run on every call.
                            if (!(doesCollectionExist(conn, Resources.collectionNameOSDeployed)))
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createTorritixCollections() - Torritix collection already exists creating only OS Deployed subcollection");
                                bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameOSDeployed, Resources.collectionCommentOSDeployed, true, "Select * from SMS_R_SYSTEM Inner join SMS_R_iDRAC ON  (SMS_R_SYSTEM.SMBIOSGUID=SMS_R_iDRAC.SMBIOSGUID OR SMS_R_SYSTEM.NETBIOSNAME=SMS_R_iDRAC.NETBIOSNAME) WHERE SMS_R_SYSTEM.Client=1 AND SMS_R_iDRAC.Licensed= \"Yes\"", "11G_OS_Rule", true,out errorString);
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createTorritixCollections() - Torritix collection already exists creating only OS Deployed subcollection, but it already exists");
                            }
                        }
                    }
                    else
                    {
                        // The unmanaged pair is created under collectionId without checking it for
                        // emptiness first.
                        if (!(doesCollectionExist(conn, Resources.collectionNameUnManagedOSUknown)))
                        {
                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSUknown, Resources.collectionNameUnManagedOSUknown, true, Resources.sCollRuleUnmanagedOSUnknown, "11G_No_OS_Rule_NoLicense", true, out errorString);

                            bOutcome = SCCMProxy.CreateDynamicCollectionForSCCM2012(conn, collectionId, Resources.collectionNameUnManagedOSDeployed, Resources.collectionNameUnManagedOSDeployed, true, Resources.sCollRuleUnmanagedOSDeployed, "11G_OS_Rule_NoLicense", true, out errorString);

                        }
                    }
                }
            }
            }
            finally
            {
                // Undone also when anything above throws.
                impersonationContext.Undo();
            }
        }

        // Executes the given Query string and returns the results
        public static List<IResultObject> execWmiQueryWrapper(ConnectionManagerBase connection, string queryString, out string errorString)
        {
            // Always returns a list, never null: empty on a null connection, an empty query or an
            // SmsException, with errorString saying which. Callers tell no rows from failure by
            // checking errorString.
            errorString = string.Empty;
            List<IResultObject> oResults = new List<IResultObject>();

            if (connection != null)
            {
                if (!string.IsNullOrEmpty(queryString))
                {
                    try
                    {
                        // A failed validity check is only logged; the query still runs, and a
                        // truly bad query surfaces as an SmsException below.
                        if (!connection.IsQueryValid(queryString))
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() - Query is not valid.");
                        }

                        // Results are copied into a list so callers can take Count and reuse them
                        // without enumerating the provider result again.
                        IResultObject oQueryResult = connection.QueryProcessor.ExecuteQuery(queryString);
                        if (oQueryResult != null)
                        {
                            foreach (IResultObject oResult in oQueryResult)
                            {
                                oResults.Add(oResult);
                            }
                        }
                    }
                    catch (SmsException e)
                    {
                        // Only SmsException is turned into errorString. Other exception types
                        // propagate to the caller.
                        errorString = e.Message;
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() Exception: " + errorString);
                    }
                }
                else
                {
                    errorString = "Query param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() " + errorString);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() " + errorString);
            }

            // On a partial failure, rows added before the exception stay in the list, so callers
            // should check errorString as well as Count.
            return oResults;
        }

        /// <summary>
        /// Instance form of the static wrapper that uses this proxy's wqlconnection. It behaves the
        /// same: always a list, with errorString telling apart a null connection, an empty query
        /// and an SmsException.
        /// </summary>
        public List<IResultObject> execWmiQueryWrapper(string queryString, out string errorString)
        {
            errorString = string.Empty;
            List<IResultObject> oResults = new List<IResultObject>();

            if (wqlconnection != null)
            {
                if (!string.IsNullOrEmpty(queryString))
                {
                    try
                    {
                        if (!wqlconnection.IsQueryValid(queryString))
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() - Query is not valid.");
                        }
                        // The query runs even when IsQueryValid returned false; only the log
                        // records that.
                        IResultObject oQueryResult = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
                        if (oQueryResult != null)
                        {
                            foreach (IResultObject oResult in oQueryResult)
                            {
                                oResults.Add(oResult);
                            }
                        }
                    }
                    catch (SmsException e)
                    {
                        errorString = e.Message;
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() Exception: " + errorString);
                    }
                }
                else
                {
                    errorString = "Query param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() " + errorString);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::execWmiQueryWrapper() " + errorString);
            }

            return oResults;
        }

        /// <summary>
        /// Returns the class's static temporary credential values through the out parameters and
        /// always clears errorString. The host, user and password arguments are not read.
        /// </summary>
        public static void getTempCredentialInfo(string sccmHost, string sccmUser, string sccmPass , out string userName, out string userPIN, out string errorString)
        {
            userName = SCCMProxy.iDracTempUName;
            userPIN = SCCMProxy.iDracTempUPas;
            errorString = string.Empty;
        }

        /// <summary>
        /// Returns true only when a query on SMS_R_System by MAC address returns rows without
        /// error. An empty MAC or a null connection returns false and leaves errorString empty.
        /// </summary>
        public static bool doesHostExistInSCCM(WqlConnectionManager conn, string macAddress, out string errorString)
        {
            bool bOutcome = false;
            errorString = string.Empty;

            if (!string.IsNullOrEmpty(macAddress))
            {
                // LIKE is used with the escaped value as the pattern. Any % or _ in the MAC text
                // would act as wildcards, while quotes and backslashes are escaped.
                string queryString = String.Format("Select * from SMS_R_System WHERE MACAddresses LIKE '{0}'", EscapeWqlString(macAddress));
                if (conn != null)
                {
                    List<IResultObject> oResults = execWmiQueryWrapper(conn, queryString, out errorString);
                    // errorString is checked first, so a query failure counts as not found even if
                    // some rows were collected.
                    if (string.IsNullOrEmpty(errorString) && oResults != null && oResults.Count > 0)
                    {
                        bOutcome = true;
                    }
                }
            }
            return bOutcome;
        }

        /// <summary>
        /// Collects the machine variables set on one system as name/value pairs. The host name is
        /// first resolved to a ResourceID, which filters SMS_MachineSettings.
        /// </summary>
        public Dictionary<string, string> GetMachineVariables(string netBiosName)
        {
            Dictionary<string, string> oMachineVariables = new Dictionary<string,string>();
            string errorString = string.Empty;
            // The resolver's errorString is not examined here. An empty ResourceID just produces a
            // query that matches nothing, giving an empty dictionary.
            string resourceId = getResourceIDFromHostName(netBiosName, out errorString);
            string queryString = String.Format("Select * From SMS_MachineSettings Where ResourceID = '{0}'", EscapeWqlString(resourceId));

            IResultObject oQueryResult = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
            foreach (IResultObject oResult in oQueryResult)
            {
                // Get() loads the full instance, including the embedded MachineVariables array,
                // before that array is read.
                oResult.Get();
                List<IResultObject> oMachineVars = oResult.GetArrayItems("MachineVariables");
                foreach (IResultObject oMachineVar in oMachineVars)
                {
                    string name = oMachineVar.Properties["Name"].StringValue;
                    string value = oMachineVar.Properties["Value"].StringValue;
                    // Dictionary.Add throws ArgumentException on a repeated name, so two variables
                    // with the same name across results stop the method.
                    oMachineVariables.Add(name, value);
                }
            }

            return oMachineVariables;
        }

        // Escapes a value for use inside a quoted WQL string literal or object path key
        private static string EscapeWqlString(string value)
        {
            // Null and empty values are returned unchanged, so a null caller value stays null and
            // is not turned into an empty literal.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again. For example, a\b'c becomes a\\b\'c, and a double quote becomes \".
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }
    }
}

/*
 * Reads advertisements and out-of-band settings from a Configuration Manager site over WQL and
 * WMI, and writes those settings. Static overloads take a host, user and password, open a
 * connection with Connect and pass it to the overload that takes a connection, while instance
 * methods use the wqlconnection and _dlciConnector fields. Advertisement lookups run each query
 * twice, once to test for rows and once to enumerate them, and most methods report problems
 * through errorString rather than by throwing. The settings live in one instance with ResourceID
 * 1: CreateOobConfigObjectInfo writes it, and the other methods read or update it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using DLCI = DLC.ConfigUtility.Common.DLCUtilLogger;
using DLC.ConfigUtility.Types;
using System.Management;
using System.Security;
using utils;



namespace sccmutilities
{
    public partial class SCCMProxy
    {
        #region Public Functions
        /// <summary>
        /// Queries the SMS_R_iDRAC class through the instance's wqlconnection and returns the
        /// IPAddresses text of the matching record, or string.Empty when nothing matches or a step
        /// fails. A null wqlconnection throws inside the try and is reported as "Exception:" plus
        /// its message.
        /// </summary>
        public string getIdracIPAddressFromGUID(string smbiosGUID, out String errorString)
        {
            string ipAddress = string.Empty;
            errorString = string.Empty;
            
            // An empty GUID or ZeroGUID is rejected before any query runs, so only a real SMBIOS
            // GUID reaches WMI.
            if ((!string.IsNullOrEmpty(smbiosGUID)) && (!smbiosGUID.Equals(ZeroGUID)))
            {
               // The GUID passes through EscapeWqlValue before it is placed between the single
               // quotes of the WQL literal.
               String strSql = String.Format("Select * from SMS_R_iDRAC where SMBIOSGUID='{0}'", EscapeWqlValue(smbiosGUID));
                try
                {
                    IResultObject advertisements = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                    // An empty result set also skips the loop, returning string.Empty with no
                    // error text. Only a null result fills errorString.
                    if (advertisements != null)
                    {
                        // If several SMS_R_iDRAC records match, each one overwrites ipAddress, so
                        // the value from the last record wins.
                        foreach (IResultObject ro in advertisements)
                        {
                            // For some reason I need to load the IResultObject
                            ro.Get();
                            // This is the first property that I want.
                            ipAddress = ro["IPAddresses"].StringValue;
                            DLCI.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracIPAddressFromGUID() - Match:" + ipAddress);
                        }
                    }
                    else
                    {
                        errorString = "Unable to find IP address from SMBIOSGUID: " + smbiosGUID;
                        DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddressFromGUID() -" + errorString);
                    }
                }
                catch (Exception ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddressFromGUID() - Exception : ", ex);
                }
            }
            else
            {
                // The same message covers a null, an empty and a ZeroGUID argument.
                errorString = "SMBIOSGUID param is NULL";
                DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddressFromGUID() - " + errorString);
            }
            return ipAddress;
        }
        #endregion Public Functions

        #region Common Read/Write Operations

        /// <summary>
        /// Opens its own connection from host, user and password and hands it to the overload that
        /// takes a connection, so only advertisements aimed directly at collId come back. On a
        /// failed connect the list is empty.
        /// </summary>
        public static List<string> getAdvertForCollectionId(string collId, string hostName, string sccmUsername, SecureString sccmPassword,
                                                           out string errorString)
        {
            errorString = String.Empty;
            // Create the list to store the advertisements
            List<string> advertIDs = new List<string>();
            // Connect writes errorString, so its message is what the caller gets back when the
            // connection fails.
            WqlConnectionManager mconnection = Connect(hostName, sccmUsername, sccmPassword, out errorString);

            if (mconnection != null)
            {
                // The inner call resets errorString, so any text Connect left is replaced by the
                // query's own result.
                advertIDs = getAdvertForCollectionId(mconnection, collId, out errorString);
            }
            else
            {
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Connect() NULL : " + errorString);
            }
            return advertIDs;
        }


        /// <summary>
        /// Gets the advert info from sccm server
        /// </summary>
        /// <param name="AdvertName"></param>
        /// <param name="hostName"></param>
        /// <param name="sccmUsername"></param>
        /// <param name="sccmPassword"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        public static Dictionary<string, string> getAdvertProps(string AdvertName, string hostName, string sccmUsername, SecureString sccmPassword,
                                                           out string errorString)
        {
            // Keys filled on success are CollectionID, PresentTime, ExpirationTime and
            // MandatoryCountdown, all read straight from the advertisement, plus
            // TARGETTEDCOLLECTION when the collection name is found. Keys added before a failure
            // stay in the returned dictionary.
            Dictionary<string, string> advertProps = new Dictionary<string, string>();
            try
            {
                String collectionError = string.Empty;
                // Connect runs inside the try, so if it throws, the caller gets the generic
                // message below rather than Connect's text.
                WqlConnectionManager mconnection = Connect(hostName, sccmUsername, sccmPassword, out errorString);

                if (mconnection != null)
                {
                    String AdvertisementQuery = String.Format("Select * from SMS_Advertisement WHERE AdvertisementName='{0}'", EscapeWqlValue(AdvertName));

                    IResultObject adverts = mconnection.QueryProcessor.ExecuteQuery(AdvertisementQuery);
                    // The query runs once to test for any rows and then again to enumerate them.
                    // The first result is used only for the check.
                    if (!isQueryResultNull(adverts))
                    {
                        IResultObject advertisements = mconnection.QueryProcessor.ExecuteQuery(AdvertisementQuery);
                        foreach (IResultObject ro in advertisements)
                        {
                            // For some reason I need to load the IResultObject
                            ro.Get();
                            // This is the first property that I want.
                            advertProps.Add("CollectionID", ro["CollectionID"].StringValue);
                            advertProps.Add("PresentTime", ro["PresentTime"].StringValue);
                            advertProps.Add("ExpirationTime", ro["ExpirationTime"].StringValue);
                            // Unlike the instance overload, which derives this value from the
                            // schedule and flag bits, this copies the advertisement's own
                            // MandatoryCountdown property.
                            advertProps.Add("MandatoryCountdown", ro["MandatoryCountdown"].StringValue);

                            DLCI.Instance.WriteServerInfo(string.Empty, ro["CollectionID"].StringValue);
                            DLCI.Instance.WriteServerInfo(string.Empty, ro["PresentTime"].StringValue);
                            DLCI.Instance.WriteServerInfo(string.Empty, ro["ExpirationTime"].StringValue);
                            DLCI.Instance.WriteServerInfo(string.Empty, ro["MandatoryCountdown"].StringValue);
                            // Only the first matching advertisement is read, as in the instance
                            // overload, so a duplicate name cannot trigger a duplicate-key Add.
                            break;
                        }
                        // advertProps["CollectionID"] throws KeyNotFoundException when the loop
                        // added nothing. The catch below turns that into the generic exception
                        // message.
                        String CollectName = getCollectionNameFromID(mconnection, advertProps["CollectionID"].ToString(), out collectionError);

                        if (CollectName != null && CollectName.Length > 0)
                        {
                            advertProps.Add("TARGETTEDCOLLECTION", CollectName);
                        }
                        else
                        {
                            // The collection-name failure is appended to any text Connect left
                            // behind, so the result begins with a space when that text was empty.
                            errorString = errorString + " Error finding collection name";
                        }
                    }
                    else
                    {
                        // Reached when the first run finds no advertisement with that name; the
                        // dictionary comes back empty.
                        errorString = "Unable to find instance of SMS_Advertisement";
                        DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertProps() -" + errorString);
                    }
                }
                else
                {
                    DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertProps() - Connect() NULL : " + errorString);
                }
            }
            catch (Exception ex)
            {
                // The log line runs source, message and stack trace together with no separator.
                DLCI.Instance.WriteServerDebug(string.Empty, ex.Source + ex.Message + ex.StackTrace);
                errorString = "Exception occurred, refer log for details.";
            }
            return advertProps;
        }

        /// <summary>
        /// Uses the instance's wqlconnection and fills the same keys as the static overload, except
        /// that MandatoryCountdown is derived here as the text "True" or "False". A null
        /// wqlconnection throws inside the try and yields the generic error message.
        /// </summary>
        public Dictionary<string, string> getAdvertProps(string AdvertName, out string errorString)
        {
            Dictionary<string, string> advertProps = new Dictionary<string, string>();
            try
            {
                errorString = string.Empty;
                String collectionError = string.Empty;
                String AdvertisementQuery = String.Format("Select * from SMS_Advertisement WHERE AdvertisementName='{0}'", EscapeWqlValue(AdvertName));
                DLCI.Instance.WriteServerInfo(string.Empty, AdvertisementQuery);
               
                IResultObject adverts = wqlconnection.QueryProcessor.ExecuteQuery(AdvertisementQuery);
                if (!isQueryResultNull(adverts))
                {
                    IResultObject advertisements = wqlconnection.QueryProcessor.ExecuteQuery(AdvertisementQuery);
                    foreach (IResultObject ro in advertisements)
                    {
                        DLCI.Instance.WriteServerInfo(string.Empty, "Querying the IResultObject");
                        ro.Get();
                        // This is the first property that I want.
                        advertProps.Add("CollectionID", ro["CollectionID"].StringValue);
                        advertProps.Add("PresentTime", ro["PresentTime"].StringValue);
                        advertProps.Add("ExpirationTime", ro["ExpirationTime"].StringValue);
                        // A non-empty AssignedSchedule counts as mandatory, and the flag check
                        // below is skipped. An empty or missing schedule falls through to
                        // AdvertFlags.
                        if (ro["AssignedSchedule"] != null)
                        {
                            DLCI.Instance.WriteServerInfo(string.Empty, "Checking if there is a schedule");
                            // Check whether the advertisement has a schedule event
                            object[] schedEvent = ro["AssignedSchedule"].ObjectArrayValue;
                            if ((schedEvent != null) &&
                                (schedEvent.Length > 0))
                            {
                                    // The presence of a schedule means that the advertisement is MANDATORY
                                    advertProps.Add("MandatoryCountdown", "True");
                            }
                        }

                        if (!advertProps.ContainsKey("MandatoryCountdown"))
                        {
                            // Check the advertflags property.
                            int advertFlags = ro["AdvertFlags"].IntegerValue;
                            DLCI.Instance.WriteServerInfo(string.Empty, "No schedule found. Looking for evevnts. Advert flag returned: " + advertFlags.ToString());

                            bool IsMandatory = false;
                            // Any one of bits 32, 512 or 1024 marks the advertisement as
                            // mandatory. For example, flags 0x220 (544) contain both 512 and 32.
                            if ((advertFlags & 32) == 32)
                            {
                                IsMandatory = true;
                            }
                            if ((advertFlags & 512) == 512)
                            {
                                IsMandatory = true;
                            }
                            if ((advertFlags & 1024) == 1024)
                            {
                                IsMandatory = true;
                            }

                            // Flags of 16 (0x10) carry none of the three bits and give "False".
                            if (IsMandatory)
                            {
                                advertProps.Add("MandatoryCountdown", "True");
                            }
                            else
                            {
                                advertProps.Add("MandatoryCountdown", "False");
                            }
                        }
                        DLCI.Instance.WriteServerInfo(string.Empty, ro["CollectionID"].StringValue);
                        DLCI.Instance.WriteServerInfo(string.Empty, ro["PresentTime"].StringValue);
                        DLCI.Instance.WriteServerInfo(string.Empty, ro["ExpirationTime"].StringValue);
                        // ro has no MandatoryCountdown property in this branch, since the value
                        // computed above went only into advertProps.
                        DLCI.Instance.WriteServerInfo(string.Empty, ro["MandatoryCountdown"].StringValue);
                        // Only the first matching advertisement is read, so a duplicate name
                        // cannot trigger a duplicate-key Add here.
                        break;
                    }
                    // This lookup throws KeyNotFoundException when no row was read, and the catch
                    // turns that into the generic message.
                    String CollectName = getCollectionNameFromID(wqlconnection, advertProps["CollectionID"].ToString(), out collectionError);

                    if (CollectName != null && CollectName.Length > 0)
                    {
                        advertProps.Add("TARGETTEDCOLLECTION", CollectName);
                    }
                    else
                    {
                        // errorString starts as string.Empty in this overload, so a missing
                        // collection name leaves exactly " Error finding collection name", with
                        // the leading space, and TARGETTEDCOLLECTION stays absent.
                        errorString = errorString + " Error finding collection name";
                    }
                }
                else
                {
                    errorString = "Unable to find instance of SMS_Advertisement";
                    DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertProps() -" + errorString);
                }
            }
            catch (Exception ex)
            {
                // The logged host and message are empty, so the entry carries only the exception
                // text.
                DLCI.Instance.WriteServerError(string.Empty, string.Empty, ex);
                errorString = "Exception occurred, refer log for details.";
            }
            return advertProps;
        }

        /// <summary>
        /// Returns only advertisements aimed directly at collId. Parent groups are not searched
        /// here, unlike the instance overload that takes no connection.
        /// </summary>
        public static List<String> getAdvertForCollectionId(WqlConnectionManager connection, string collId,out String errorString)
        {
            // Catches only SmsException, so other exceptions from the query reach the caller. A
            // failure midway through enumeration keeps the names already added.
            errorString = string.Empty;
            String strSql = String.Format("Select * from SMS_Advertisement WHERE CollectionID='{0}'", EscapeWqlValue(collId));
            // Create the list to store the advertisement
            List<string> lstAdvertIds = new List<string>();
            DLCI.Instance.WriteServerDebug(string.Empty, strSql);
            if (connection != null)
            {
                try
                {
                    // The emptiness check comes after the query text is built. EscapeWqlValue
                    // accepts null, so building the query cannot fail first.
                    if (!string.IsNullOrEmpty(collId))
                    {
                        // Use the wql query
                        IResultObject adverts = connection.QueryProcessor.ExecuteQuery(strSql);
                        if (!isQueryResultNull(adverts))
                        {
                            // The second run is the one enumerated; each row's AdvertisementName
                            // is added in the order the provider returns the rows.
                            IResultObject advertisements = connection.QueryProcessor.ExecuteQuery(strSql);
                            foreach (IResultObject ro in advertisements)
                            {
                                ro.Get();
                                lstAdvertIds.Add(ro["AdvertisementName"].StringValue);
                            }
                        }
                        else
                        {
                            errorString = "Unable to find instances of SMS_Advertisement";
                            DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
                        }
                    }
                    else
                    {
                        // An empty collId also lands here, and the query text built above is then
                        // never run.
                        errorString = "Collection ID param is NULL";
                        DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
            }
            return lstAdvertIds;
        }

        /// <summary>
        /// Walks sms_collectToSubCollect upward from childCollId through the instance's
        /// wqlconnection and collects every ancestor ID except COLLROOT. Example: for C under P
        /// under COLLROOT, the query for C yields P, so P is kept; the nested call for P yields
        /// only COLLROOT and adds nothing, so the result is [P].
        /// </summary>
        public List<string> getAllParentCollectionIDs(string childCollId, out string errorString)
        {
            errorString = string.Empty;
            // Holds only the direct parents found by this call; the returned list is built from
            // them below.
            List<string> lstParentCollectionIds = new List<string>();
            List<string> lstAllParentCollectionIds = new List<string>();
            string strSql = "select * from sms_collectToSubCollect where subCollectionId ='" + EscapeWqlValue(childCollId) + "'";
            DLCI.Instance.WriteServerInfo(string.Empty, strSql);
            if (wqlconnection != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(childCollId))
                    {
                        // Use the wql query
                        IResultObject adverts = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                        if (!isQueryResultNull(adverts))
                        {
                            IResultObject advertisements = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                            foreach (IResultObject ro in advertisements)
                            {
                                ro.Get();
                                lstParentCollectionIds.Add(ro["parentCollectionId"].StringValue);
                            }
                        }
                        else
                        {
                            // Returned when childCollId has no parent rows.
                            // getAdvertForCollectionId compares error text against this exact
                            // string.
                            errorString = "Unable to find instances of SMS_Advertisement";
                            DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAllParentCollectionIDs() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Collection ID param is NULL";
                        DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAllParentCollectionIDs() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAllParentCollectionIDs() - Exception: ", ex);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAllParentCollectionIDs() -" + errorString);
            }

            // Now lets get all the parents apart from COLLRoot
            foreach(string collectionID in lstParentCollectionIds)
            {
                // Every ancestor except "COLLROOT" is kept, so the list stops at the root. Order
                // is depth-first: each parent comes before its own ancestors. A group reachable
                // through two parents appears once per path. The loop has no visited set, so a
                // cycle in sms_collectToSubCollect would recurse without end.
                if(collectionID!= "COLLROOT")
                {
                    lstAllParentCollectionIds.Add(collectionID);
                    // Call recoursive and add it.
                    lstAllParentCollectionIds.AddRange(getAllParentCollectionIDs(collectionID,out errorString));
                }
            }
            return lstAllParentCollectionIds;
        }

        /// <summary>
        /// Finds advertisements on any ancestor of collId that pass down to subcollections, through
        /// the instance's wqlconnection. errorString starts with the ancestor search's text and is
        /// replaced only when this query fails or finds nothing, so an ancestor-search error
        /// survives a successful query.
        /// </summary>
        public List<string> getParentAdvertisements(string collId, out string errorString)
        {
            errorString = string.Empty;
            List<string> parentAdvertisements = new List<string>();
            // Runs before the empty-collId check below; with a null or empty collId it returns no
            // IDs, so the query built next has an empty list.
            List<string> lstAllParentCollectionIds = getAllParentCollectionIDs(collId, out errorString);
            // Only advertisements with includesubcollection = 1 pass down to child groups. If
            // there are no ancestors, the join is empty and the clause becomes CollectionID in
            // (''), which matches nothing and takes the not-found branch.
            String strSql = "Select * from SMS_Advertisement WHERE "
                + " includesubcollection = 1 and " 
                + "CollectionID in ('"
                + String.Join("','", lstAllParentCollectionIds.Select(id => EscapeWqlValue(id)).ToArray()) + "')";
            DLCI.Instance.WriteServerInfo(string.Empty, strSql);
            if (wqlconnection != null)
            {
                try
                {
                    // A null or empty collId is rejected here only after the ancestor search ran,
                    // and this message then replaces whatever that search returned.
                    if (!string.IsNullOrEmpty(collId))
                    {
                        // Use the wql query
                        IResultObject adverts = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                        if (!isQueryResultNull(adverts))
                        {
                            IResultObject advertisements = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                            foreach (IResultObject ro in advertisements)
                            {
                                ro.Get();
                                parentAdvertisements.Add(ro["AdvertisementName"].StringValue);
                            }
                        }
                        else
                        {
                            // An empty ancestor list also lands here, so a collection with no
                            // inheritable advertisements reports this text.
                            errorString = "Unable to find instances of SMS_Advertisement";
                            DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getParentAdvertisements() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Collection ID param is NULL";
                        DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getParentAdvertisements() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getParentAdvertisements() - Exception: ", ex);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getParentAdvertisements() -" + errorString);
            }
            return parentAdvertisements;
        }

        /// <summary>
        /// The direct query takes the same steps as the connection overload but uses the instance's
        /// wqlconnection and logs at error level. Advertisements inherited from ancestor
        /// collections are then appended, even when the direct query failed.
        /// </summary>
        public List<String> getAdvertForCollectionId(string collId, out String errorString)
        {
            errorString = string.Empty;
            String strSql = String.Format("Select * from SMS_Advertisement WHERE CollectionID='{0}'", EscapeWqlValue(collId));
            // Create the list to store the advertisement
            List<string> lstAdvertIds = new List<string>();
            DLCI.Instance.WriteServerInfo(string.Empty, strSql);
            if (wqlconnection != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(collId))
                    {
                        // Use the wql query
                        IResultObject adverts = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                        if (!isQueryResultNull(adverts))
                        {
                            IResultObject advertisements = wqlconnection.QueryProcessor.ExecuteQuery(strSql);
                            foreach (IResultObject ro in advertisements)
                            {
                                ro.Get();
                                lstAdvertIds.Add(ro["AdvertisementName"].StringValue);
                            }
                        }
                        else
                        {
                            errorString = "Unable to find instances of SMS_Advertisement";
                            DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Collection ID param is NULL";
                        DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Exception: ", ex);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() -" + errorString);
            }

            try
            {
                // Get the parent collection IDs and add their advertisements if the includesubcollection = 1
                string parentError;
                // Appending after the direct names puts direct advertisements first in the result.
                lstAdvertIds.AddRange(getParentAdvertisements(collId, out parentError));
                // An error of the direct query stands. Finding nothing in one query is no error
                // when the other query found advertisements.
                if (String.IsNullOrEmpty(errorString) || errorString == "Unable to find instances of SMS_Advertisement")
                {
                    // Traces: no direct rows and two inherited ones give an empty error, and three
                    // direct rows with no inherited ones also give an empty error. None in either
                    // query keeps "Unable to find instances of SMS_Advertisement". Any other
                    // parentError, such as an ancestor-search failure, replaces the not-found
                    // text.
                    errorString = (lstAdvertIds.Count > 0 && parentError == "Unable to find instances of SMS_Advertisement") ? string.Empty : parentError;
                }
            }
            catch (Exception ex)
            {
                errorString = "Exception:" + ex.Message;
                DLCI.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Exception: ", ex);
            }
            return lstAdvertIds;
        }

        #endregion Common Read/Write Operations

        #region Write Operations
        /// <summary>
        /// Writes the out-of-band settings object through the instance's _dlciConnector: share name
        /// and path, the certificate-error flag and the folder used as DDR path, all in one
        /// instance with ResourceID 1. Only ManagementException is caught. With a null
        /// _dlciConnector nothing is written and errorString says so.
        /// </summary>
        public void CreateOobConfigObjectInfo(string shareName,
                               string sharePath,
                               bool ignoreCertErrs,
                               string ddrPath,                               
                               out string errorString)
        {
            if (_dlciConnector != null)
            {
                errorString = string.Empty;
                // Empty share values are only logged, and the instance is still written with them.
                if (string.IsNullOrEmpty(shareName) ||
                    string.IsNullOrEmpty(sharePath))
                {
                    DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createOOBConfigObject() -Creation of instance - sharename and path are NULL");
                }

                try
                {
                    // Get the instance
                    ManagementObject ddrInstanceInSce = _dlciConnector.CreateInstance("SMS_Torritix_OOBConfig_Settings");
                    if (ddrInstanceInSce != null)
                    {
                        ddrInstanceInSce["ShareName"] = shareName;
                        ddrInstanceInSce["SharePath"] = sharePath;
                        // Stored as a boolean; the certificate reader turns it back with ToString
                        // and bool.Parse.
                        ddrInstanceInSce["IgnoreCertErrors"] = ignoreCertErrs;
                        // The settings are stored as a single instance keyed by resource ID 1, and
                        // every reader below queries ResourceID=1.
                        ddrInstanceInSce[RESOURCEID] = 1;
                        ddrInstanceInSce["DDRPath"] = ddrPath;                        
                        // Every call puts an instance with ResourceID 1, the value that the
                        // readers and the setter query for.
                        ddrInstanceInSce.Put();
                    }
                    else
                    {
                        errorString = "Unable to create instance of SMS_Torritix_OOBConfig_Settings";
                        DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::():createOOBConfigObject " + errorString);
                    }
                }
                catch (ManagementException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createOOBConfigObject() - Exception: " + ex.Message);
                }
            }
            else
            {
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createOOBConfigObject() - ConnectionMgr param is NULL");
                errorString = "ConnectionMgr param is NULL";
            }
        }

        #endregion Write Operations

        #region Read CertificateError Operations


        /// <summary>
        /// Connects with the given account and reads the flag through the connection overload.
        /// false also comes back when the connection fails, with Connect's text in errorString, and
        /// when no settings instance exists, with errorString empty.
        /// </summary>
        public static bool getWsmanCertificateErrorInfo(String sccmHostName, String sccmUserName, SecureString sccmPassword, out string errorString)
        {
            errorString = string.Empty;

            bool ignoreCertErrors = false;
            WqlConnectionManager mconnection = Connect(sccmHostName,sccmUserName, sccmPassword, out errorString);

            if (mconnection != null)
            {
                ignoreCertErrors = getWsmanCertificateErrorInfo(mconnection, out errorString);
            }
            else
            {
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getWsmanCertificateErrorInfo() - Connect() NULL : " + errorString);
            }

            return ignoreCertErrors;
        }



        /// <summary>
        /// Reads through a DLCIWMIConnector for the site server of the connection, not through the
        /// WQL connection's query processor. When no settings instance exists, the result is false
        /// and errorString is empty.
        /// </summary>
        public static bool getWsmanCertificateErrorInfo(WqlConnectionManager conn, out string errorString)
        {
            errorString = string.Empty;
            bool ignoreCertErrors=false;
            if (conn != null)
            {   
                string strSql = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";

                var _wmiConnector = DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(conn));
                ManagementObjectCollection ddrPath = _wmiConnector.GetInstances(strSql);
                if (ddrPath != null && ddrPath.Count > 0)
                {
                    foreach (ManagementObject sdJob in ddrPath)
                    {
                        sdJob.Get();
                        // If several instances match, the last one wins. bool.Parse throws on a
                        // null property or on text other than True or False, and this method has
                        // no catch.
                        ignoreCertErrors = bool.Parse(sdJob["IgnoreCertErrors"].ToString());                        
                    }
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getWsmanCertificateErrorInfo() " + errorString);
            }
            return ignoreCertErrors;
        }


        /// <summary>
        /// Wraps the connection overload; a failed connect leaves the stored flag unchanged.
        /// </summary>
        public static void setWsmanCertificateErrorInfo(String sccmHostName,
                                                        String sccmUserName,
                                                        SecureString sccmPassword,
                                                        bool ignoreCertErrors,
                                                        out string errorString)
        {
            errorString = string.Empty;
            WqlConnectionManager mconnection = Connect(sccmHostName, sccmUserName,sccmPassword, out errorString);

            if (mconnection != null)
            {
                setWsmanCertificateErrorInfo(mconnection, ignoreCertErrors, out errorString);
            }
            else
            {
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setWsmanCertificateErrorInfo() - Connect() NULL : " + errorString);
            }
        }


        /// <summary>
        /// Changes only the flag of the existing settings instance, so share name, share path and
        /// DDR path keep their stored values.
        /// </summary>
        public static void setWsmanCertificateErrorInfo(WqlConnectionManager conn,
                                                        bool ignoreCertErrors,
                                                        out string errorString)
        {
            errorString = string.Empty;
            if (conn != null)
            {
                string strSql = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";

                var _wmiConnector = DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(conn));
                ManagementObjectCollection ddrPath = _wmiConnector.GetInstances(strSql);
               
                if (ddrPath != null && ddrPath.Count > 0)
                {
                    foreach (ManagementObject ddrsys in ddrPath)
                    {
                        ddrsys.Get();
                        ddrsys["IgnoreCertErrors"] = ignoreCertErrors;
                        // Writes the changed object back; no new instance is created here.
                        ddrsys.Put();
                        // Only the first instance is updated. If none exists, nothing is created,
                        // so CreateOobConfigObjectInfo has to run before this setting can be
                        // stored.
                        break;
                    }
                }
                else
                {
                    // A missing instance is reported here, unlike the reader, which returns false
                    // with no error.
                    errorString = "Query returned NULL for SMS_Torritix_OOBConfig_Settings instances";
                    DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setWsmanCertificateErrorInfo() - " + errorString);
                    return;                    
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getWsmanCertificateErrorInfo() " + errorString);
            }
        }
        #endregion CertificateError Operations

        #region Share Info Operations

        /// <summary>
        /// Both outputs stay string.Empty when the connection fails, and errorString then holds the
        /// reason.
        /// </summary>
        public static void getIsoShareInfo(String sccmHostName,
                                            String sccmUserName,
                                            SecureString sccmPassword,
                                            out string shareName,
                                            out string sharePath,
                                            out string errorString)
        {
            errorString = string.Empty;
            shareName = string.Empty;
            sharePath = string.Empty;

            WqlConnectionManager mconnection = Connect(sccmHostName, sccmUserName,sccmPassword, out errorString);

            if (mconnection != null)
            {
                getIsoShareInfo(mconnection, out shareName, out sharePath, out errorString);
            }
            else
            {
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIsoShareInfo() - Connect() NULL : " + errorString);
            }
        }

        /// <summary>
        /// Reads share name and path from the settings instance through a DLCIWMIConnector for the
        /// site server named by the connection.
        /// </summary>
        public static void getIsoShareInfo(WqlConnectionManager conn,                                            
                                            out string shareName,
                                            out string sharePath,
                                            out string errorString)
        {
            errorString = string.Empty;
            sharePath = string.Empty;
            shareName = string.Empty;
            if (conn != null)
            {
                string strSql = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";
                
                var _wmiConnector = DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(conn));
                ManagementObjectCollection ddrPath = _wmiConnector.GetInstances(strSql);
                if (ddrPath != null && ddrPath.Count > 0)
                {
                    foreach (ManagementObject sdJob in ddrPath)
                    {
                        // A null ShareName or SharePath property makes ToString throw, and this
                        // method has no catch. An empty result leaves both outputs as string.Empty
                        // with no error.
                        shareName = sdJob["ShareName"].ToString();
                        sharePath = sdJob["SharePath"].ToString();
                        // Only the first instance is read.
                        break;
                    }
                }
                
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIsoShareInfo() " + errorString);
            }
        }

        /// <summary>
        /// The same read as the connection overload, but through the instance's wqlconnection; a
        /// null wqlconnection sets errorString and leaves both outputs empty.
        /// </summary>
        public void getIsoShareInfo(out string shareName,
                                            out string sharePath,
                                            out string errorString)
        {
            errorString = string.Empty;
            sharePath = string.Empty;
            shareName = string.Empty;
            if (wqlconnection != null)
            {
                string strSql = "SELECT * from SMS_Torritix_OOBConfig_Settings WHERE ResourceID=1";
                
                var _wmiConnector = DLCIWMIConnector.GetDLCIWMIConnector(GetSiteServerName(wqlconnection));
                ManagementObjectCollection ddrPath = _wmiConnector.GetInstances(strSql);
      
                if (ddrPath != null && ddrPath.Count > 0)
                {
                    foreach (ManagementObject sdJob in ddrPath)
                    {
                        // As in the static overload, a null property throws with no catch here,
                        // and only the first instance is read.
                        shareName = sdJob["ShareName"].ToString();
                        sharePath = sdJob["SharePath"].ToString();
                        break;
                    }
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCI.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIsoShareInfo() " + errorString);
            }
        }
        #endregion Share Info Operations

    }
}

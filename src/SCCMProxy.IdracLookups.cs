/*
 * Looks up iDRAC records and related Configuration Manager data over WQL and returns them as
 * dictionaries, strings or string arrays, with most failures reported through an errorString out
 * parameter rather than thrown. Instance overloads query through the shared wqlconnection field,
 * while static overloads take a connection or open one with Connect and then delegate to the
 * connection-based overload. iDRAC properties are found either directly by NetbiosName in
 * SMS_R_iDRAC, or indirectly by reading a host's SMBIOSGUID from SMS_R_SYSTEM and matching its
 * tail in SMS_R_IDRAC; getDriverPackListForIdrac tries the GUID route first and falls back to the
 * name route. Each value placed inside a quoted WQL literal first passes through escapeWqlValue.
 * Failure paths hand back an empty dictionary or string, or a null array, next to a message, so
 * callers must check errorString as well as the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using DLC.ConfigUtility.Common;
using System.Security;

namespace sccmutilities
{
    public partial class SCCMProxy
    {

         //get the key/value pair for list of attributes for an idrac
        public Dictionary<string, string> getIdracKeyValuePairs(string iDracHostName, out string errorString)
        {
            // Starts empty and is returned unchanged on every failure path, so an empty dictionary
            // together with a non-empty errorString is how failure shows up.
            var metadata = new Dictionary<string, string>();
            errorString = string.Empty;            
            
            // The connection is tested before the host name, so with both missing the caller gets
            // the connection message, not the host name message.
            if (wqlconnection != null)
            {
                if (string.IsNullOrEmpty(iDracHostName))
                {
                    errorString = "iDracHostName param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
                    return metadata;
                }

                // The name goes through escapeWqlValue so a quote or backslash in it stays inside
                // the literal; for example a'b becomes a\'b.
                string queryString = string.Format("Select * from SMS_R_iDRAC WHERE NetbiosName='{0}'", escapeWqlValue(iDracHostName));
                try
                {
                    List<IResultObject> queryObjs;

                    // errorString is taken from the wrapper here, and the test below treats any
                    // non-empty message as failure even if objects came back.
                    queryObjs = execWmiQueryWrapper(queryString, out errorString);                   
                    if (string.IsNullOrEmpty(errorString) && queryObjs != null && queryObjs.Count > 0)
                    {
                        // There is no break, so with several matching iDRAC records each one
                        // replaces metadata and the last one's properties are returned; the static
                        // connection overload keeps the first instead.
                        foreach (IResultObject rObj in queryObjs)
                        {
                            rObj.Get();                       
                            
                            metadata = rObj.PropertyList;
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + "Obtained property list");
                        }
                    }
                    else
                    {
                        // A message from the wrapper is kept; the generic not-found text is used
                        // only when the query succeeded but matched nothing.
                        if (string.IsNullOrEmpty(errorString))
                        {
                            errorString = "Unable to find idrac in SMS_R_iDRAC";
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    // Only SmsException is caught here; other exception types propagate to the
                    // caller.
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
            }

            return metadata;
        }

        /// <summary>
        /// Finds the iDRAC for a host in two steps on the instance connection: reads the host's
        /// SMBIOSGUID from SMS_R_SYSTEM by NetbiosName, then matches the tail of that GUID against
        /// SMS_R_IDRAC.
        /// </summary>
        public Dictionary<string, string> getIdracKeyValuePairsFromGuid(string HostName, out string errorString)
        {
            var metadata = new Dictionary<string, string>();
            errorString = string.Empty;

            if (wqlconnection != null)
            {
                if (string.IsNullOrEmpty(HostName))
                {
                    errorString = "HostName param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                    return metadata;
                }

                string queryString = string.Format("Select * from SMS_R_SYSTEM WHERE NetbiosName='{0}'", escapeWqlValue(HostName));

                try
                {
                    List<IResultObject> queryObjs;
                    // errorString from this first query decides whether the GUID step runs at all;
                    // the second query below overwrites it.
                    queryObjs = execWmiQueryWrapper(queryString, out errorString);
                    if (string.IsNullOrEmpty(errorString) && queryObjs != null && queryObjs.Count > 0)
                    {
                        // Every matching system record is processed and each can overwrite both
                        // metadata and errorString, so the outcome reflects the last record; a
                        // non-empty errorString can therefore come back next to a filled
                        // dictionary.
                        foreach (IResultObject rObj in queryObjs)
                        {
                            rObj.Get();

                            var val = rObj["SMBIOSGUID"].StringValue;
                            // A GUID equal to ZeroGUID is treated the same as a missing one and
                            // skips the iDRAC query.
                            if (!String.IsNullOrEmpty(val) && !val.Equals(ZeroGUID))
                            {
                                // Only the part of the GUID from MASK_INDEX onward is matched,
                                // behind a leading % wildcard: if that tail is T, the filter is
                                // SMBIOSGUID like '%T', which matches any stored GUID that ends in
                                // T.
                                queryString = string.Format("Select * from SMS_R_IDRAC WHERE SMBIOSGUID like '%{0}'", escapeWqlValue(val.Substring(MASK_INDEX)));
                                var _queryObjs = execWmiQueryWrapper(queryString, out errorString);
                               
                                // Only null counts as not found here; an empty list leaves
                                // metadata as it was and errorString as the wrapper set it, unlike
                                // the first query, which also checks the count.
                                if (_queryObjs != null)
                                {
                                    foreach (IResultObject _obj in _queryObjs)
                                    {
                                        _obj.Get();
                                        // Without a break, several iDRAC matches for one GUID
                                        // leave the last one's properties in metadata.
                                        metadata = _obj.PropertyList;
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + "Obtained property list");
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(errorString))
                                    {
                                        errorString = "Unable to find idrac in SMS_R_iDRAC from smbiosGUID";
                                    }
                                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                                }

                            }
                            else
                            {
                                // This replaces any message or success state left by an earlier
                                // system record in the loop.
                                errorString = "No SMBIOSGUID in SMS_R_SYSTEM";
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSvcTagFromResourceID() -" + errorString);
                            }
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(errorString))
                        {
                            errorString = "Unable to find idrac in SMS_R_iDRAC";
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
            }

            return metadata;
        }

        /// <summary>
        /// Same two-step GUID lookup as the instance overload, but on the passed connection and
        /// stopping at the first iDRAC match for each system record.
        /// </summary>
        public Dictionary<string, string> getIdracKeyValuePairsFromGuid(ConnectionManagerBase connection, string HostName, out string errorString)
        {
            var metadata = new Dictionary<string, string>();
            errorString = string.Empty;

            if (connection != null)
            {
                if (string.IsNullOrEmpty(HostName))
                {
                    errorString = "HostName param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                    return metadata;
                }

                string queryString = string.Format("Select * from SMS_R_SYSTEM WHERE NetbiosName='{0}'", escapeWqlValue(HostName));

                try
                {
                    List<IResultObject> queryObjs;
                    queryObjs = execWmiQueryWrapper(connection, queryString, out errorString);
                    if (string.IsNullOrEmpty(errorString) && queryObjs != null && queryObjs.Count > 0)
                    {
                        // The outer loop has no break, so with several system records the last one
                        // processed decides both metadata and errorString.
                        foreach (IResultObject rObj in queryObjs)
                        {
                            rObj.Get();

                            var val = rObj["SMBIOSGUID"].StringValue;
                            if (!String.IsNullOrEmpty(val) && !val.Equals(ZeroGUID))
                            {
                                // Same suffix match as the instance overload: the GUID tail from
                                // MASK_INDEX onward, escaped, behind a leading % wildcard.
                                queryString = string.Format("Select * from SMS_R_IDRAC WHERE SMBIOSGUID like '%{0}'", escapeWqlValue(val.Substring(MASK_INDEX)));
                                var _queryObjs = execWmiQueryWrapper(connection, queryString, out errorString);
                                if (_queryObjs != null)
                                {
                                    foreach (IResultObject _obj in _queryObjs)
                                    {
                                        _obj.Get();
                                        metadata = _obj.PropertyList;
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + "Obtained property list");
                                        // Stops at the first iDRAC for this GUID, so only one
                                        // property list is read per system record.
                                        break;
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(errorString))
                                    {
                                        errorString = "Unable to find idrac in SMS_R_iDRAC from smbiosGUID";
                                    }
                                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                                }

                            }
                            else
                            {
                                errorString = "No SMBIOSGUID in SMS_R_SYSTEM";
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSvcTagFromResourceID() -" + errorString);
                            }
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(errorString))
                        {
                            errorString = "Unable to find idrac in SMS_R_iDRAC";
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairsFromGuid() -" + errorString);
            }

            return metadata;
        }

        /// <summary>
        /// Opens a connection with Connect and delegates to the connection overload; the iDRAC name
        /// is checked before connecting, so an empty name never opens a connection.
        /// </summary>
        public static Dictionary<string, string> getIdracKeyValuePairs(string hostName, string userName, SecureString password, string iDracHostName, out string errorString)
        {
            errorString = string.Empty;
            var metadata = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(iDracHostName))
            {
                errorString = "iDracHostName param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
                return metadata;
            }

            // Connect writes its own message into errorString; it is replaced below if the
            // connection is null and reset by the delegate otherwise.
            WqlConnectionManager connection = Connect(hostName, userName, password, out errorString);

            if (connection != null)
            {
                metadata = getIdracKeyValuePairs(connection, iDracHostName, out errorString);
            }
            else
            {
                errorString = "Connect() returned NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() - Connect() returned NULL");
            }

            return metadata;
        }

        /// <summary>
        /// Looks up one iDRAC by NetbiosName on the given connection and returns the property list
        /// of the first matching record.
        /// </summary>
        public static Dictionary<string, string> getIdracKeyValuePairs(ConnectionManagerBase connection, string iDracHostName, out string errorString)
        {
            var metadata = new Dictionary<string, string>();
            errorString = string.Empty;
            
            if (connection != null)
            {
                if (string.IsNullOrEmpty(iDracHostName))
                {
                    errorString = "iDracHostName param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
                    return metadata;
                }

                string queryString = string.Format("Select * from SMS_R_iDRAC WHERE NetbiosName='{0}'", escapeWqlValue(iDracHostName));
                try
                {
                    List<IResultObject> queryObjs;

                    // A non-empty errorString from the wrapper sends control to the not-found
                    // branch even when objects were returned.
                    queryObjs = execWmiQueryWrapper(connection, queryString, out errorString);       
                    if (string.IsNullOrEmpty(errorString) && queryObjs != null && queryObjs.Count > 0)
                    {

                        foreach (IResultObject rObj in queryObjs)
                        {
                            rObj.Get();
                            
                            metadata = rObj.PropertyList;

                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + "Obtained property list");
                            
                            // The break keeps the first match, unlike the instance overload, which
                            // keeps the last.
                            break;
                        }

                    }
                    else
                    {
                        if (string.IsNullOrEmpty(errorString))
                        {
                            errorString = "Unable to find idrac in SMS_R_iDRAC";
                        }
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracKeyValuePairs() -" + errorString);
            }
            return metadata;
        }

        //get the os list in idracdriver pack based on an idrac
        public string[] getDriverPackListForIdrac(string idracHostName, out string errorString)
        {

            // Stays null unless the DriversAvailableFor property is found with a non-empty value,
            // so null means the lookup failed or held no list, while an empty array means the list
            // held no Windows entries.
            string[] OSNamelist = null;
            errorString = string.Empty;
            

            try
            {
                if (wqlconnection != null)
                {
                    var wqliDRACPropDictionary = new Dictionary<string, string>();
                    // The GUID route is tried first; the name route runs only if it produced no
                    // properties, and then its errorString replaces the first one.
                    wqliDRACPropDictionary = getIdracKeyValuePairsFromGuid(wqlconnection, idracHostName, out errorString);

                    if (wqliDRACPropDictionary.Count == 0)
                    {
                        wqliDRACPropDictionary = getIdracKeyValuePairs(wqlconnection, idracHostName, out errorString);
                    }
                    
                    // If both lookups come back empty, nothing is parsed, OSNamelist stays null
                    // and errorString holds the message from the name lookup.
                    if (wqliDRACPropDictionary != null && wqliDRACPropDictionary.Count > 0)
                    {
                        // All keys are scanned rather than indexed; only DriversAvailableFor is
                        // used, and CompareTo makes the key match case-sensitive.
                        foreach (string propName in wqliDRACPropDictionary.Keys)
                        {
                            if (propName.CompareTo("DriversAvailableFor") == 0)
                            {
                                // The value is a brace-wrapped, comma-joined list; splitting on
                                // both braces with RemoveEmptyEntries gives each OS name plus a
                                // lone comma between neighbours, e.g. {Windows A},{Other
                                // B},{Windows C} becomes Windows A, ',', Other B, ',', Windows C.
                                var Delimeter = new char[] { '{', '}' };
                                string osPropValue = wqliDRACPropDictionary[propName];
                                if (!string.IsNullOrEmpty(osPropValue))
                                {
                                    var finalOSList = new List<string>();
                                    var osList = osPropValue.Split(Delimeter, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (string OS in osList)
                                    {
                                        // Drops the lone comma pieces left between closing and
                                        // opening braces.
                                        if (OS.Length == 1 && OS.CompareTo(",") == 0)
                                        {
                                            // ignore
                                        }
                                        else
                                        {
                                            // Lower-casing makes the check case-insensitive, so
                                            // from the example above only Windows A and Windows C
                                            // are kept.
                                            if (OS.ToLower().Contains("windows"))
                                            {
                                                finalOSList.Add(OS);
                                            }
                                        }

                                    }
                                    // If no piece contains windows this is an empty array, not
                                    // null.
                                    OSNamelist = finalOSList.ToArray();

                                }
                                else
                                {
                                    // errorString is not set on this path, so the caller sees only
                                    // a null result.
                                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getDriverPackListForIdrac() - Unable to get os names in driver pack");
                                }
                            }
                        }
                    }
                    else
                    {
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getDriverPackListForIdrac() - Unable to retrieve key value pairs for " + idracHostName);
                    }
                }

                else
                {
                    // This path sets errorString but logs nothing, unlike the other failure paths.
                    errorString = "Connection object is null..Exiting";
                }
            }
            catch (SmsException ex)
            {
                // Only SmsException is caught here, and its bare message is returned without the
                // Exception: prefix used by the other methods.
                errorString = ex.Message;
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getDriverPackListForIdrac() - Exception " + ex);
            }

            return OSNamelist;
        }

        /// <summary>
        /// Returns true for any string with at least one character, whitespace included; only null
        /// or empty input is rejected and logged.
        /// </summary>
        private static bool isStringValid(string testString)
        {
            bool isValid = false;
            if (string.IsNullOrEmpty(testString))
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::isStringValid() - String is either null or empty");
            }
            else
            {
                isValid = true;
            }

            return isValid;
        }

        public static bool isConsoleInstalled()
        {
            bool retVal = false;

            // Reads the Installation Directory value under Identification from the Configuration
            // Manager registry settings; the console counts as installed whenever that value is
            // non-empty, without checking the directory itself.
            string installationLocation = Microsoft.ConfigurationManagement.IntegrationDevelopmentKit.IntegrationKitUtilities.GetConfigMgrRegistryStringValue("Identification", "Installation Directory");
            
            //check if sccm is installed
            if (!String.IsNullOrEmpty(installationLocation))
            {
                    retVal = true;
            }
            return retVal;
        }


        //get the both advertisement and collection list on a configmgr server
        public static Dictionary<string, string> getAdvertAndCollectionNames(string hostName, string sccmUsername, SecureString sccmPassword, out string errorString)
        {
            errorString = string.Empty;
            var metadata = new Dictionary<string, string>();


            // On a null connection, the message Connect put in errorString is logged and returned
            // unchanged with an empty dictionary.
            WqlConnectionManager connection = Connect(hostName, sccmUsername, sccmPassword, out errorString);

            if (connection != null)
            {
                // The delegate resets errorString first, so Connect's output does not carry
                // through on success.
                metadata = getAdvertAndCollectionNames(connection, out errorString);
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertAndCollectionNames() - Connect() NULL : " + errorString);
            }

            return metadata;
        }

        //get the both advertisement and collection list on a configmgr server
        public static Dictionary<string, string> getAdvertAndCollectionNames(WqlConnectionManager connection, out string errorString)
        {
            // Builds a map from advertisement name to the name of the collection it targets, with
            // Unknown where the collection name cannot be resolved.
            errorString = string.Empty;
            string queryString = "Select * from SMS_Advertisement order by AdvertisementName";
            string advertName = string.Empty;
            string collID = string.Empty, collName = string.Empty;
            var metadata = new Dictionary<string, string>();

            if (connection != null)
            {
                try
                {
                    var queryObj = connection.QueryProcessor.ExecuteQuery(queryString);
                    // isQueryResultNull only confirms that at least one advertisement exists; the
                    // loop below iterates a second run of the same query instead of the object the
                    // check already enumerated.
                    if (!isQueryResultNull(queryObj))
                    {
                        var queryResults = connection.QueryProcessor.ExecuteQuery(queryString);
                        foreach (IResultObject result in queryResults)
                        {
                            result.Get();
                            // Advertisement names become the keys, read in the order the query
                            // sorts them.
                            advertName = result["AdvertisementName"].StringValue;
                            // Each CollectionID drives a separate SMS_Collection query, so one
                            // extra query runs per advertisement.
                            collID = result["CollectionID"].StringValue;
 
                            //get collection name
                            collName = getCollectionNameFromID(connection, collID, out errorString);
                            
                            // After the loop errorString holds only the outcome of the last
                            // collection lookup, so it can be non-empty even though the map was
                            // filled.
                            if (string.IsNullOrEmpty(errorString) && !string.IsNullOrEmpty(collName))
                            {
                                // The indexer is used rather than Add, so a duplicate
                                // advertisement name keeps the later entry instead of throwing.
                                metadata[advertName] = collName;
                            }    
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getAdvertAndCollectionNames() -Unable to find coll name for Advert : " + advertName + " : " + errorString);
                                // Both branches set an entry, so every advertisement name appears
                                // exactly once in the map, even when its collection name cannot be
                                // resolved.
                                metadata[advertName] = "Unknown";
                            }
                        }
                    }
                    else
                    {
                        errorString = "Unable to find instances of SMS_Advertisement";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertAndCollectionNames() -" + errorString);
                    }
                }
                catch (SmsException ex)
                {
                    // Only SmsException is caught; entries added before the failure are kept and
                    // returned with the exception message.
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertAndCollectionNames() - Exception: " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getAdvertAndCollectionNames() -" + errorString);
            }
            return metadata;
        }

        //utility method to retrieve collection name from a given collection id
        public static string getCollectionNameFromID(ConnectionManagerBase connection, string collID, out string errorString)
        {
            // Ends as the Name of the SMS_Collection row whose CollectionID matches, or empty; if
            // several rows match, the last one read wins.
            string retVal = string.Empty;
            errorString = string.Empty;
            // The ID is logged before it is validated, so an empty ID is logged too.
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "Collection id:" + collID);
            // The ID is checked before the connection, so with both missing the message is about
            // the ID.
            if (string.IsNullOrEmpty(collID))
            {
                errorString = "CollID param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionNameFromID() - " + errorString);
                return retVal;

            }
            string queryString = string.Format("Select * from SMS_Collection WHERE CollectionID='{0}'", escapeWqlValue(collID));

            if (connection != null)
            {
                try
                {
                    var queryObj = connection.QueryProcessor.ExecuteQuery(queryString);
                    // A non-null result with no rows leaves both retVal and errorString empty, so
                    // callers must test the name itself; getAdvertAndCollectionNames does this and
                    // records Unknown.
                    if (queryObj != null)
                    {
                        foreach (IResultObject result in queryObj)
                        {
                            result.Get();
                            retVal = result["Name"].StringValue;
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getCollectionNameFromID() - Match:Coll Name is " + retVal);
                        }
                    }
                    else
                    {
                        errorString = "Unable to find coll name for Coll ID : " + collID;
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionNameFromID() -" + errorString);
                    }
                }
                catch (Exception ex)
                {
                    // Every exception type is caught here, unlike the SmsException-only handlers
                    // in the iDRAC lookups.
                    errorString = "Exception:" + ex.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionNameFromID() - Exception : " + ex.Message);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionNameFromID() -" + errorString);
            }
            return retVal;
        }

        /// <summary>
        /// Same collection lookup as the static overload but on the instance connection, logging at
        /// info and error level instead of debug.
        /// </summary>
        public string getCollectionNameFromID(string collID, out string errorString)
        {
            string retVal = string.Empty;
            errorString = string.Empty;
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Collection id:" + collID);
            
            if (string.IsNullOrEmpty(collID))
            {
                errorString = "CollID param is NULL";
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getCollectionNameFromID() - " + errorString);
                return retVal;

            }
            string queryString = string.Format("Select * from SMS_Collection WHERE CollectionID='{0}'", escapeWqlValue(collID));

            try
            {
                // Uses the instance connection without a null check, so a null wqlconnection
                // throws NullReferenceException. The catch below reports it in errorString and
                // returns an empty name.
                var queryObj = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
                // As in the static overload, an empty result gives an empty name with no error
                // message.
                if (queryObj != null)
                {
                    foreach (IResultObject result in queryObj)
                    {
                        result.Get();
                        retVal = result["Name"].StringValue;
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getCollectionNameFromID() - Match:Coll Name is " + retVal);
                    }
                }
                else
                {
                    errorString = "Unable to find coll name for Coll ID : " + collID;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getCollectionNameFromID() -" + errorString);
                }
            }
            catch (Exception ex)
            {
                errorString = "Exception:" + ex.Message;
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getCollectionNameFromID() - Exception : ", ex);
            }
          
            return retVal;
        }
       

        //utility method to check if a certain query returns result
        public static bool isQueryResultNull(IResultObject obj)
        {
            // Starts true so that a null object and an object yielding no elements both count as
            // empty.
            bool isEmpty = true;
            if (obj != null)
            {
                // Stops after the first element, so at most one result is read however many exist.
                foreach (IResultObject result in obj)
                {
                    isEmpty = false;
                    break;
                }
            }
            return isEmpty;
        }


        //get the IP address of the iDrac
        public static string getIdracIPAddress(string sccmHostName, string userName, SecureString password, string hostName, out string errorString)
        {
            // Opens a connection and delegates; errorString is first assigned by Connect's out
            // argument and then by the delegate.
            string retVal = string.Empty;


            WqlConnectionManager connection = Connect(sccmHostName, userName, password, out errorString);

            if (connection != null)
            {
                retVal = getIdracIPAddress(connection, hostName, out errorString);
            }
            else
            {
                // On a failed connect the empty retVal is returned with Connect's own message.
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIDracIPAddress() - Connect() NULL : " + errorString);
            }

            return retVal;
        }

        //get the IP address of the iDrac
        public static string getIdracIPAddress(WqlConnectionManager connection, string hostName, out string errorString)
        {
            // Looks up the iDRAC by NetbiosName on the given connection and returns its
            // IPAddresses value as a string, empty on any failure.
            string retVal = string.Empty;
            errorString = string.Empty;

            if (connection != null)
            {
                if (!string.IsNullOrEmpty(hostName))
                {
                  
                    string queryString = string.Format("Select * from SMS_R_iDRAC where NetbiosName='{0}'", escapeWqlValue(hostName));

                    try
                    {
                        List<IResultObject> queryObjs;
                        queryObjs = execWmiQueryWrapper(connection, queryString, out errorString);
                       
                        // A message from the wrapper is not passed on; the else branch replaces it
                        // with a generic not-found text.
                        if (string.IsNullOrEmpty(errorString))
                        {
                            if (queryObjs != null && queryObjs.Count > 0)
                            {
                                // With several matching records each overwrites retVal, so the IP
                                // value of the last one read is returned.
                                foreach (IResultObject result in queryObjs)
                                {
                                    result.Get();
                                    retVal = result["IPAddresses"].StringValue;
                                  
                                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracIPAddress() - Match:" + retVal);
                                }
                            }
                            else
                            {
                                errorString = "No IDrac found for host " + hostName;
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracIPAddress() -" + errorString);
                            }
                        }
                        else
                        {
                            errorString = "Unable to find IP address for host " + hostName;
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracIPAddress() -" + errorString);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Every exception type is caught and its bare message returned.
                        errorString = ex.Message;
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracIPAddress() - Exception : " + errorString);

                    }
                }
                else
                {
                    errorString = "HostName param is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracIPAddress() - " + errorString);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getIdracIPAddress() - " + errorString);
            }
            return retVal;
        }

        //get the IP address of the iDrac
        public string getIdracIPAddress(string hostName, out string errorString)
        {
            // Same IP lookup on the instance connection, but querying QueryProcessor directly
            // rather than through execWmiQueryWrapper.
            string retVal = string.Empty;
            errorString = string.Empty;
            if (!string.IsNullOrEmpty(hostName))
            {

                string queryString = string.Format("Select * from SMS_R_iDRAC where NetbiosName='{0}'", escapeWqlValue(hostName));

                try
                {

                    // Uses the instance connection directly, with no null check. Exceptions are
                    // logged and reported through errorString.
                    var queryObj = wqlconnection.QueryProcessor.ExecuteQuery(queryString);
                    // A non-null result with no rows returns an empty string and an empty
                    // errorString; only a null result sets the not-found message.
                    if (queryObj != null)
                    {
                        foreach (IResultObject result in queryObj)
                        {
                            result.Get();
                            // If several records share the name, the last one read wins.
                            retVal = result["IPAddresses"].StringValue;
                           


                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getIdracIPAddress() - Match:" + retVal);
                        }
                    }
                    else
                    {
                        errorString = "Unable to find IP address for host " + hostName;
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddress() -" + errorString);
                    }

                }
                catch (Exception ex)
                {
                    errorString = ex.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddress() - Exception : ", ex);

                }
            }
            else
            {
                errorString = "HostName param is NULL";
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getIdracIPAddress() - " + errorString);
            }

            return retVal;
        }

        //escape a value placed inside a quoted WQL string literal
        private static string escapeWqlValue(string value)
        {
            // Null is passed back unchanged; string.Format then inserts it as an empty string.
            if (value == null)
            {
                return value;
            }
            // Backslashes are doubled before quotes are escaped, since in the other order the
            // backslash added before each quote would itself be doubled; for example a\b'c becomes
            // a\\b\'c.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }


    }
}

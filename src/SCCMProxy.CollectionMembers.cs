/*
 * Reads Configuration Manager data over WQL through the provider's query processor: boot image
 * names, collection names, task sequence names paired with boot image IDs, collection members, and
 * mappings between host names, resource IDs and service tags. Static overloads that take a host
 * name, user name and SecureString open a connection with Connect and hand it to a matching
 * overload that takes a WqlConnectionManager. Instance methods instead query through the
 * wqlconnection member, which must be set before they are called. Every public method reports
 * handled problems through an out errorString and a log line, not by throwing. Results come back
 * as an empty list, empty string or empty table, and one overload returns null, so callers should
 * check errorString rather than wait for an exception.
 */
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;

namespace sccmutilities
{
    public partial class SCCMProxy
    {
        /// <summary>
        /// Returns every Name from SMS_BootImagePackage in the order the query sorts them.
        /// errorString is empty on success. It holds a message when the connection is null, the
        /// query gives null, or an SmsException is thrown; the list is then empty or holds the
        /// names read before the exception.
        /// </summary>
        public static List<string> getBootImageNames(WqlConnectionManager connection, out string errorString)
        {
            List<string> colls = new List<string>();
            string bootImageName = string.Empty;

            // A null connection still yields the empty list created above, never null.
            if(connection != null)
            {
                try
                {
                    string query = "Select * from SMS_BootImagePackage order by Name";
                    // The result is enumerated below as a collection of IResultObject rows; a null
                    // result is treated as a failed query.
                    IResultObject objs = connection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            // Get() is called on each row before its properties are read, as in
                            // every loop in this class.
                            obj.Get();
                            bootImageName = obj["Name"].StringValue;
                            colls.Add(bootImageName);
                        }
                        // errorString is assigned on this success path and in each failure branch,
                        // so every way out of the method sets the out parameter.
                        errorString = String.Empty;
                    }
                    else
                    {
                        errorString = "Query failed to execute or returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getBootImageNames(): "+errorString);
                    }
                }
                catch(SmsException e)
                {
                    // Only SmsException is caught here; any other exception from the query or from
                    // reading Name reaches the caller.
                    errorString = "Exception : " + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getBootImageNames(): "+errorString);
                }
            }
            else
            {
                errorString = "Connection param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getBootImageNames(): " + errorString);
            }
            return colls;
        }

        /// <summary>
        /// Opens its own connection and delegates to the WqlConnectionManager overload. If the
        /// connection fails, the message Connect put into errorString is replaced by a fixed one,
        /// unlike getCollectionNames, which passes Connect's message through.
        /// </summary>
        public static Hashtable getTaskSeqAndBootImages(string hostname, string sccmUsername, SecureString password, out string errorString)
        {
            Hashtable taskSeqHash = new Hashtable();
            WqlConnectionManager connection = Connect(hostname, sccmUsername, password, out errorString);
            if(connection != null)
            {
                taskSeqHash = getTaskSeqAndBootImages(connection, out errorString);
            }
            else
            {
                errorString = "Unable to connect to SMS_Provider";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getTaskSeqAndBootImages(): " + errorString);
            }
            return taskSeqHash;
        }

        /// <summary>
        /// Maps each task sequence Name to its BootImageID string, one entry per
        /// SMS_TaskSequencePackage row.
        /// </summary>
        public static Hashtable getTaskSeqAndBootImages(WqlConnectionManager conn, out string errorString)
        {
            errorString = string.Empty;
            string strBootImageID = string.Empty;
            string strBootImageName = string.Empty;
            string query = "SELECT * from SMS_TaskSequencePackage order by Name";
            // A Hashtable does not keep insertion order, so the ORDER BY Name in the query does
            // not carry over when the result is enumerated.
            Hashtable BootImageHash = new Hashtable();
            if (conn == null)
            {
                errorString = "Connection manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getTaskSeqAndBootImages(): " + errorString);
                return BootImageHash;
            }
            try
            {
                IResultObject Packages = conn.QueryProcessor.ExecuteQuery(query);
                if (Packages != null)
                {
                    foreach (IResultObject Package in Packages)
                    {
                        Package.Get();
                        strBootImageName = Package["Name"].StringValue;
                        strBootImageID = Package["BootImageID"].StringValue;
                        // Hashtable.Add throws ArgumentException for a key already present, so two
                        // task sequences with the same Name end the loop. The catch below then
                        // sets errorString, and the returned table holds only the entries added
                        // before the duplicate: rows A, B, B give a table with A and B plus an
                        // error message.
                        BootImageHash.Add(strBootImageName, strBootImageID);
                    }
                }
                else
                {
                    errorString = "Query failed to execute or returned NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getTaskSeqAndBootImages() - Error:" + errorString);
                }
            }
            catch (Exception e)
            {
                // This overload catches every Exception, not only SmsException, so the
                // duplicate-key case above comes back as an error message rather than an
                // exception.
                errorString = "Exception:" + e.Message;
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getTaskSeqAndBootImages() - Exception : SiteCode : " + e.Message);
            }

            return BootImageHash;
        }

        /// <summary>
        /// Connects and delegates to the connection overload. When no connection is made, the
        /// errorString from Connect is passed through unchanged and only logged here.
        /// </summary>
        public static List<string> getCollectionNames(string hostname, string sccmUsername, SecureString password, out string errorString)
        {
            List<string> collections = new List<string>();
            WqlConnectionManager connection = Connect(hostname, sccmUsername, password, out errorString);
            if (connection != null)
            {
                collections = getCollectionNames(connection, out errorString);
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getCollectionNames(): " + errorString);
            }
            return collections;
        }

        /// <summary>
        /// errorString starts empty, so the success path needs no assignment of its own. Names are
        /// returned in the order the query sorts them, and a failure leaves the list empty or
        /// holding the names read before an SmsException.
        /// </summary>
        public static List<string> getCollectionNames(WqlConnectionManager connection, out string errorString)
        {
            List<string> colls = new List<string>();
            errorString = string.Empty;
            string collname = string.Empty;
            string query = "Select * from SMS_Collection order by Name";
            if (connection != null)
            {
                try
                {
                    IResultObject objs = connection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            collname = obj["Name"].StringValue;
                            colls.Add(collname);
                        }
                    }
                    else
                    {
                        errorString = "Query failed to execute or returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getCollectionNames() - " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    errorString = "Exception:" + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getCollectionNames() - Exception: " + e.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getCollectionNames() - ConnMgr param is NULL");
            }
            return colls;
        }

        public static List<string> getHostNamesFromCollName(string hostname, string sccmUsername, SecureString password, string collName, out string errorString)
        {
            List<string> hostnames = new List<string>();
            // An empty collName is rejected before any connection is attempted.
            if (String.IsNullOrEmpty(collName))
            {
                errorString = "Collection Name param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - ConnMgr param is NULL");

            }
            else
            {
                WqlConnectionManager connection = Connect(hostname, sccmUsername, password, out errorString);
                if (connection != null)
                {
                    // Resolves collName to an ID with getCollectionID, then lists that
                    // collection's members. An empty ID only produces a log line, so errorString
                    // keeps whatever Connect set and the list stays empty.
                    string collectionID = getCollectionID(connection, collName);
                    if (String.IsNullOrEmpty(collectionID))
                    {
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - Unable to determine collID");
                    }
                    else
                    {
                        // Here errorString from Connect is replaced by the value the member query
                        // sets.
                        hostnames = getHostNamesForCollectionID(connection, collectionID, out errorString);
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - Unable to connect()");
                }
            }
            return hostnames;
        }


        /// <summary>
        /// Does the same name-to-ID lookup as getHostNamesFromCollName without the member query.
        /// Its log lines carry the getHostNamesFromCollName prefix, so search for that text when
        /// tracing it. It returns an empty string when the name is empty, the connection fails or
        /// no ID is found.
        /// </summary>
        public static string getCollectionIDFromCollName(string hostname, string sccmUsername, SecureString password, string collName, out string errorString)
        {
            string collectionID = "";
            if (String.IsNullOrEmpty(collName))
            {
                errorString = "Collection Name param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - ConnMgr param is NULL");

            }
            else
            {
                WqlConnectionManager connection = Connect(hostname, sccmUsername, password, out errorString);
                if (connection != null)
                {
                    collectionID = getCollectionID(connection, collName);
                    if (String.IsNullOrEmpty(collectionID))
                    {
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - Unable to determine collID");
                    }
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesFromCollName() - Unable to connect()");
                }
            }
            return collectionID;
        }
        
        /// <summary>
        /// Connection overload of the name lookup. errorString is set here only when no ID is
        /// found; otherwise it comes from getHostNamesForCollectionID.
        /// </summary>
        public static List<string> getHostNamesFromCollName(WqlConnectionManager connection, string collName, out string errorString)
        {
            errorString = string.Empty;
            List<string> hostnames = new List<string>();
            string collectionID = getCollectionID(connection, collName);
            if(String.IsNullOrEmpty(collectionID))
            {
                errorString = "Unable to retrieve collection ID for Name="+collName;
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getCollectionNames()"+errorString);
            }
            else
            {
                hostnames = getHostNamesForCollectionID(connection, collectionID, out errorString);
            }
            return hostnames;
        }

        /// <summary>
        /// Rejects an empty collectionID before connecting, so no connection is opened for it, then
        /// delegates to the connection overload.
        /// </summary>
        public static List<string> getHostNamesForCollectionID(string hostname, string sccmUsername, SecureString password, string collectionID, out string errorString)
        {
            List<string> hostnames = new List<string>();
            if(String.IsNullOrEmpty(collectionID))
            {
                errorString = "Collection ID param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesForCollectionID() " + errorString);
            }
            else
            {
                WqlConnectionManager connection = Connect(hostname, sccmUsername, password, out errorString);
                if(connection != null)
                {
                    hostnames = getHostNamesForCollectionID(connection, collectionID, out errorString);
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesForCollectionID() - "+errorString);
                }


            }

            return hostnames;
        }
        
        /// <summary>
        /// Lists the Name of each SMS_FullCollectionMembership row for collectionID, keeping
        /// duplicates and the letter case the provider returns. The instance overload below instead
        /// folds case and removes repeats.
        /// </summary>
        public static List<string> getHostNamesForCollectionID(WqlConnectionManager connection, string collectionID, out string errorString)
        {
            List<string> hostnames = new List<string>();
            errorString = string.Empty;
            // collectionID goes through EscapeWqlString before it is placed between the single
            // quotes of the WHERE clause.
            string query = string.Format("SELECT * FROM SMS_FullCollectionMembership WHERE CollectionID = '{0}'", EscapeWqlString(collectionID));
            string hostname = string.Empty;
            if (connection != null)
            {
                try
                {
                    IResultObject objs = connection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            hostname = obj["Name"].StringValue;
                            hostnames.Add(hostname);
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesForCollectionID() -: " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    errorString = "Exception:" + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesForCollectionID() - Exception: " + e.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNamesForCollectionID() - ConnMgr param is NULL");
            }
            return hostnames;
        }

        /// <summary>
        /// Instance counterpart that queries through the wqlconnection member. An empty
        /// collectionID returns null rather than an empty list, so callers must check for null.
        /// Other failures return an empty or partial list with errorString set, and errors go to
        /// WriteServerError instead of WriteServerDebug.
        /// </summary>
        public List<string> getHostNamesForCollectionID(string collectionID, out string errorString)
        {

            if (String.IsNullOrEmpty(collectionID))
            {
                errorString = "Collection ID param is NULL";
                DLCUtilLogger.Instance.WriteServerError(String.Empty,  "SCCMProxy::getHostNamesForCollectionID() " + errorString);
                return null;
            }

            // From here the method follows the static overload except for the case folding below.
            List<string> hostnames = new List<string>();
            errorString = string.Empty;
            string query = string.Format("SELECT * FROM SMS_FullCollectionMembership WHERE CollectionID = '{0}'", EscapeWqlString(collectionID));
            string hostname = string.Empty;
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject objs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            hostname = obj["Name"].StringValue;
                            // Names are upper-cased before both the membership test and the add,
                            // so each name appears once in upper case: rows host1, HOST1 and Host2
                            // give HOST1 and HOST2. List.Contains scans the whole list, so the
                            // cost grows with the square of the member count.
                            if(!hostnames.Contains(hostname.ToUpper()))
                            {
                                hostnames.Add(hostname.ToUpper());
                            }
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerError(String.Empty, "SCCMProxy::getHostNamesForCollectionID() -: " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    errorString = "Exception:" + e.Message;
                    // The exception object itself is passed to the logger here, not just its
                    // message.
                    DLCUtilLogger.Instance.WriteServerError(String.Empty, "SCCMProxy::getHostNamesForCollectionID() - Exception: ", e);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerError(String.Empty, "SCCMProxy::getHostNamesForCollectionID() - ConnMgr param is NULL");
            }
            return hostnames;
        }

        /// <summary>
        /// Looks up SMS_R_System by NetbiosName through the wqlconnection member. It returns the
        /// RESOURCEID property of the first row enumerated, or an empty string when none match.
        /// </summary>
        public string getResourceIDFromHostName(string hostName, out string errorString)
        {
            errorString = string.Empty;
            string resourceID = string.Empty;
            if (String.IsNullOrEmpty(hostName))
            {
                errorString = "HostName param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getResourceIDFromHostName() - ResourceID param is NULL");
            }
            string query = string.Format("Select * from SMS_R_System where NetbiosName = '{0}'", EscapeWqlString(hostName));
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject objs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            resourceID = obj[RESOURCEID].StringValue;
                            // break keeps only the first row. If several systems share the NetBIOS
                            // name, the one returned depends on the order the provider yields
                            // rows, since the query has no ORDER BY.
                            break;
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getResourceIDFromHostName() -: " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    errorString = "Exception:" + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getResourceIDFromHostName() - Exception: " + e.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getResourceIDFromHostName() - ConnMgr param is NULL");
            }
            return resourceID;
        }

        /// <summary>
        /// The connection arguments are not used here; the lookup goes through the wqlconnection
        /// field. An empty result without an error of its own gives a fixed message.
        /// </summary>
        public string getHostNameFromResourceID(string hostname, string sccmUsername, string password, string resourceID, out string errorString)
        {
            errorString = string.Empty;
            string hostName = string.Empty;
            if(String.IsNullOrEmpty(resourceID))
            {
                errorString = "Resource ID param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - ResourceID param is NULL");

            }
            else
            {
                hostName = getHostNameFromResourceID(resourceID, out errorString);
                if(String.IsNullOrEmpty(hostName))
                {
                    errorString = String.IsNullOrEmpty(errorString) ? "Hostname is NULL or Empty" : errorString;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - Unable to determine HostName");
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - HostName value is " + hostName);
                }

            }
            return hostName;
        }

        /// <summary>
        /// Reverse of getResourceIDFromHostName: reads NetbiosName from the first SMS_R_System row
        /// whose ResourceID matches. An empty string together with an empty errorString means the
        /// query ran but no row matched.
        /// </summary>
        public string getHostNameFromResourceID(string resourceID, out string errorString)
        {
            errorString = string.Empty;
            string hostName = string.Empty;
            if (String.IsNullOrEmpty(resourceID))
            {
                errorString = "Resource ID param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - ResourceID param is NULL");
            }
            // ResourceID is compared as a quoted string after EscapeWqlString, like the name
            // lookups.
            string query = string.Format("Select * from SMS_R_System where ResourceID = '{0}'", EscapeWqlString(resourceID));
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject objs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            hostName = obj["NetbiosName"].StringValue;
                            break;
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() -: " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    errorString = "Exception:" + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - Exception: " + e.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - ConnMgr param is NULL");
            }
            return hostName;
        }


        /// <summary>
        /// Finds the service tag for a resource through SMS_R_IDRAC in one of two ways. If the
        /// system has a usable SMBIOSGUID, it matches on the tail of that GUID; otherwise it
        /// matches on the system's NetBIOS name. The tag is the NetbiosName of the first matching
        /// SMS_R_IDRAC row, and an empty string means nothing matched or a step failed.
        /// </summary>
        public string getSvcTagFromResourceID(string resourceID, out string errorString)
        {
            errorString = string.Empty;
            string svcTag = string.Empty;
            string smbGuid = string.Empty;

            if (String.IsNullOrEmpty(resourceID))
            {
                errorString = "Resource ID param is NULL or Empty";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getHostNameFromResourceID() - ResourceID param is NULL");
                // Unlike getHostNameFromResourceID, this method returns at once on an empty ID
                // without running any query.
                return svcTag;
            }
            string query = String.Format("Select * from SMS_R_System where ResourceID = '{0}'", EscapeWqlString(resourceID));
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject objs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                    if (objs != null)
                    {
                        foreach (IResultObject obj in objs)
                        {
                            obj.Get();
                            // Only the first matching system's SMBIOSGUID is read.
                            smbGuid = obj["SMBIOSGUID"].StringValue;
                            break;
                        }
                        // A GUID that is empty or equal to ZeroGUID is not used for matching and
                        // falls through to the NetBIOS name path. The same path is taken when no
                        // SMS_R_System row matched, since smbGuid then stays empty.
                        if (!String.IsNullOrEmpty(smbGuid) && !smbGuid.Equals(ZeroGUID))
                        {
                            // LIKE '%tail' matches SMS_R_IDRAC rows whose SMBIOSGUID ends with the
                            // part of smbGuid from MASK_INDEX onward, so characters before that
                            // index may differ between the two records. Substring throws
                            // ArgumentOutOfRangeException when smbGuid is shorter than MASK_INDEX;
                            // that is not an SmsException, so it reaches the caller.
                            query = String.Format("Select * from SMS_R_IDRAC WHERE SMBIOSGUID like '%{0}'", smbGuid.Substring(MASK_INDEX));
                            IResultObject idracObjs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                            // A query that runs but matches no row leaves svcTag and errorString
                            // both empty; errorString is set only when the query returns null.
                            if (idracObjs != null)
                            {
                                foreach (IResultObject idracObj in idracObjs)
                                {
                                    idracObj.Get();
                                    // The service tag is read from the iDRAC record's NetbiosName
                                    // property, not from a separate tag field.
                                    svcTag = idracObj["NetbiosName"].StringValue;
                                    DLCUtilLogger.Instance.WriteServerInfo(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -Obtained SvcTag from SMS_R_IDRAC");
                                    break;
                                }
                            }
                            else
                            {
                                errorString = "Unable to find idrac from SmbiosGUID in SMS_R_iDRAC";
                                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -" + errorString);
                            }
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -No SMBIOSGUID in SMS_R_SYSTEM");
                            // The NetBIOS path queries SMS_R_System again with the same ResourceID
                            // to read the system's NetbiosName.
                            query = String.Format("Select * from SMS_R_System where ResourceID = '{0}'", EscapeWqlString(resourceID));
                            IResultObject systemObjs = wqlconnection.QueryProcessor.ExecuteQuery(query);

                            string hostName = string.Empty;
                            foreach (IResultObject obj in systemObjs)
                            {
                                obj.Get();
                                hostName = obj["NetbiosName"].StringValue;
                                break;
                            }
                            DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() - Netbiosname: " + hostName);
                            // The system's NetBIOS name is looked up as an SMS_R_IDRAC NetBIOS
                            // name, and the matching row's NetbiosName becomes the service tag.
                            query = String.Format("Select * from SMS_R_IDRAC WHERE Netbiosname='{0}'", EscapeWqlString(hostName));

                            IResultObject idracObjs = wqlconnection.QueryProcessor.ExecuteQuery(query);
                            if (idracObjs != null)
                            {
                                foreach (IResultObject idracObj in idracObjs)
                                {
                                    idracObj.Get();
                                    svcTag = idracObj["NetbiosName"].StringValue;
                                    DLCUtilLogger.Instance.WriteServerInfo(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -Obtained SvcTag from SMS_R_IDRAC");
                                    break;
                                }
                            }
                            else
                            {
                                errorString = "Failed to execute query or query returned NULL";
                                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -: " + errorString);
                            }
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() -: " + errorString);
                    }
                }
                catch (SmsException e)
                {
                    // Only SmsException is caught; exceptions of other types from any of the
                    // queries reach the caller.
                    errorString = "Exception:" + e.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() - Exception: " + e.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::getSvcTagFromResourceID() - ConnMgr param is NULL");
            }
            return svcTag;
        }

    }
}

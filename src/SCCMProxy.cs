using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Microsoft.ConfigurationManagement.ManagementProvider;
using DLC.ConfigUtility.Common;
using System.Threading;
using Drawing = System.Drawing;
using System.Security;
using DLC.ConfigUtility.Types;
using utils;
using System.Diagnostics.Contracts;



namespace sccmutilities
{
    #region SCCM Proxy Class
    public partial class SCCMProxy
    {
        #region SCCM Constants
        private const string STR_SCCMDLCI = "SCCM-DLCI";
        private const string STR_FirmwareInventoryAndUpdate = "Firmware Inventory and Update";
        private const double DBL_Constant = 0;
        private const string USERNAME = "UserName";
        private const string PASSWORD = "Password";
        private const string USE_CURRENT_USER = "UseCurrentUser";
        private const string LICENSE_SERVER_LOCATION = "LicenseServerLocation";
        private const string HTTPS = "Https";
        private const string WEB_SERVICE_PORT = "WebServicePort";
        private const string WEB_CONSOLE_PORT = "WebConsolePort";
        private const string RESOURCEID = "ResourceID";
        #endregion

        private readonly ConnectionManagerBase wqlconnection = null;


        private readonly DLCIWMIConnector _dlciConnector;

        public static ManualResetEvent[] _doneEvents;
        public static bool LicenseServerConfigured { get; set; }

		#region WriteCompleted Implementation

		public static event DDRWriteCompletedDelegate WriteCompleted;
        #endregion

		#region Destrutor Of The Class
		/// <summary>
		/// The finalizer disposes the connector. Nothing else shown releases it, so its lifetime
		/// follows garbage collection.
		/// </summary>
		~SCCMProxy()
        {
            if (_dlciConnector != null)
            {
                _dlciConnector.Dispose();
            }
        }
        #endregion

        #region Constructors With Arguments
        /// <summary>
        /// Constructor that connects to the SCCM site server and to the DLCI WMI connector of the given host
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public SCCMProxy(string hostname, string username, SecureString password)
        {
            // The WQL connection is made first here, the reverse of the parameterless constructor;
            // in both, a failed Connect() leaves wqlconnection null and is only logged, so later
            // calls must deal with a null connection.
            wqlconnection = Connect(hostname, username, password);
            _dlciConnector = new DLCIWMIConnector(hostname);
            _dlciConnector.Connect();
            if (wqlconnection == null)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Connect() NULL : ");
            }
        }

        public SCCMProxy()
        {
            // A null host makes the connector target the local site server.
            _dlciConnector = new DLCIWMIConnector(null); //connect to local sccm
            _dlciConnector.Connect();
            wqlconnection = Connect(string.Empty, string.Empty, null);
            if (wqlconnection == null)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getAdvertForCollectionId() - Connect() NULL : ");
            }
        }

        public SCCMProxy(ConnectionManagerBase smsconnection)
        {
            DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Reusing connection from base class");
            wqlconnection = smsconnection;
            // The connector host is taken from the connection being reused, so both point at the
            // same site server.
            _dlciConnector = new DLCIWMIConnector(GetSiteServerName(wqlconnection));
            _dlciConnector.Connect();

        }
		#endregion

		/// <summary>
		/// Connects to the SCCM site server
		/// </summary>
		/// <returns>The connection if successfully connects, else null</returns>
        public WqlConnectionManager Connect(string hostName, string userName, SecureString passWd)
        {
            WqlConnectionManager connection = null;
            try
            {
                // Registry values fill in only the arguments left empty or null. A registry
                // failure is logged and ignored, so the arguments are used exactly as passed.
                RegistryRef regRef = null;
                try
                {
                    regRef = RegistryRef.getRegistryRef();
                    if (string.IsNullOrEmpty(hostName))
                    {
                        hostName = regRef.SiteServerHostName;
                    }
                    if (string.IsNullOrEmpty(userName))
                    {
                        userName = regRef.CIUserID;
                    }
                    if (passWd == null)
                    {
                        passWd = regRef.CIPassword;
                    }
                }
                catch (Exception e)
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "RegistryRef is not set, ignore it. If it is a DPS install, you have a problem. Otherwise working as designed", e);
                }

                #region Explanation for SmsNamedValue Dictionary
/*
The SmsNamedValueDictionary is the same as a Dictionary class. Use this dictionary to specify connection options.
One or more operations on the Microsoft.ConfigurationManagement.ManagementProvider.IResultObject interface(for example, SWbemObject wraps up and extends SWbemLib.SWbemObject).

NamedValue Description
SMS_BIOS_SIGNATURE_VALIDATION Enables caller to pass a named value that specifies how the provider should handle BIOS signature validation. When specifying the named value When specifying the named value, enter data as indicated in the following table.
Value
0=Do not validate signed BIOS PUP.
1=Validate signed BIOS PUP and fail if bad.
2=Validate signed BIOS PUP and warn if bad.
AsyncConnect
RefreshDelay
See Asynchronous Data Access.
PipeNamePrefix
PipeConnectTimeout
PipeSendReceiveTimeout
See Multi-Process Data Access.
SMS_STATUSMESSAGE_PAGE Enables the status message IResultObject.InvokeMethod to return a specific page of results. Enter a positive integer page number to return the correspondingly numbered page of results. Enter TOP to return the first page of results. Enter NEXT to return the next page of results in a sequence of results. Enter TOP to implicitly return the NEXT page thereafter.
SMS_STATUSMESSAGE_PAGESIZEThe maximum number of results returned by the status message IResultObject.InvokeMethod method in a given page of results. Enter a positive integer. Or use NOLIMIT to return all results in a single page.
SMS_STATUSMESSAGE_LANGUAGE_NAMEThe preferred language for the returned status message. Enter a language name supported by Configuration Manager. Returns the status message in the specified language, or a fallback representation such as a numeric code string on the Configuration Manager site where the status message is stored. Each site replicates the list of supported language names among its parents only, so the class library provides access to names of languages unknown to a site and returns them unaltered in any status message.*/
#endregion
                SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();

                connection = new WqlConnectionManager(namedValues);
                // Missing credentials are only logged here; the branches below decide how to
                // connect.
                if (string.IsNullOrEmpty(userName) || passWd == null)
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Either user name or passwd is null...");
                }
                // An empty host, after the registry fallback, means a connection to this machine
                // with no credentials.
                if (string.IsNullOrEmpty(hostName))
                {
                    connection.Connect(Environment.MachineName);
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::Connect() - Connected to local sccm host.");
                }
                else if (string.IsNullOrEmpty(userName) && passWd == null)//if  both  cred are empty
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::Connect() - Connecting to remote sccm host:" + hostName);
                    connection.Connect(hostName);
                }
                else
                {
                    // The password is turned into a plain managed string because the Connect
                    // overload used here takes a string. That copy stays in memory until it is
                    // collected.
                    connection.Connect(hostName, userName,
                    passWd == null ? null : new string(passWd.ConvertToUnsecureString()));
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty,string.Format("SCCMProxy::Connect() - Connected to remote sccm host: {0}, User: {1}", hostName, userName));
                }
            }
            catch (SmsQueryException e)
            {
                // 0x80041064 is the WMI error raised when user credentials are passed for a
                // connection to the local machine, so the connect is retried with the host name
                // alone and no credentials.
                if ((int)e.ErrorCode == unchecked((int)0x80041064))
                {
                    try
                    {
                        SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();

                        connection = new WqlConnectionManager(namedValues);
                        // hostName here may already have been filled in from the registry, so the
                        // retry targets the same host the first attempt used, just without user
                        // name and password.
                        connection.Connect(hostName);
                        return connection;
                    }
                    catch (Exception ex)
                    {
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Failed to connect locally - Error ", ex);
                        return null;
                    }
                }
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Failed to connect - Error ", e);
                return null;
            }
            catch (SmsException e)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Failed to connect - Error ", e);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() -Failed to authenticate: Error ", e);
                return null;
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() -Failed to authenticate: Error ", e);
                return null;
            }
            return connection;
        }
        /// <summary>
        /// Connects to specific sccm server using user credentials provided to web server configuration UI.
        /// </summary>
        /// <param name="hostName">sccm servername to which to connect to</param>
        /// <param name="userName"></param>
        /// <param name="passWd"></param>
        /// <param name="errorString">errors</param>
        /// <returns></returns>
        public static WqlConnectionManager Connect(string hostName, string userName, SecureString passWd, out string errorString)
        {
            errorString = string.Empty;
            WqlConnectionManager connection = null;

            try
            {
                RegistryRef regRef = null;
                try
                {
                    regRef = RegistryRef.getRegistryRef();
                    if (string.IsNullOrEmpty(hostName))
                    {
                        hostName = regRef.SiteServerHostName;
                    }
                    if (string.IsNullOrEmpty(userName))
                    {
                        userName = regRef.CIUserID;
                    }
                    if (passWd == null)
                    {
                        passWd = regRef.CIPassword;
                    }
                }
                catch (Exception e)
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, e.Message, e);
                    DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "RegistryRef is not set, ignore it");
                }

                #region Explanation for SmsNamedValue Dictionary
                /*
             The SmsNamedValueDictionary is the same as a Dictionary class. Use this dictionary to specify connection options.
             One or more operations on the Microsoft.ConfigurationManagement.ManagementProvider.IResultObject interface(for example, SWbemObject wraps up and extends SWbemLib.SWbemObject).

             NamedValue Description
             SMS_BIOS_SIGNATURE_VALIDATION Enables caller to pass a named value that specifies how the provider should handle BIOS signature validation. When specifying the named value When specifying the named value, enter data as indicated in the following table.
             Value
             0=Do not validate signed BIOS PUP.
             1=Validate signed BIOS PUP and fail if bad.
             2=Validate signed BIOS PUP and warn if bad.
             AsyncConnect
             RefreshDelay
             See Asynchronous Data Access.
             PipeNamePrefix
             PipeConnectTimeout
             PipeSendReceiveTimeout
             See Multi-Process Data Access.
             SMS_STATUSMESSAGE_PAGE Enables the status message IResultObject.InvokeMethod to return a specific page of results. Enter a positive integer page number to return the correspondingly numbered page of results. Enter TOP to return the first page of results. Enter NEXT to return the next page of results in a sequence of results. Enter TOP to implicitly return the NEXT page thereafter.
             SMS_STATUSMESSAGE_PAGESIZEThe maximum number of results returned by the status message IResultObject.InvokeMethod method in a given page of results. Enter a positive integer. Or use NOLIMIT to return all results in a single page.
             SMS_STATUSMESSAGE_LANGUAGE_NAMEThe preferred language for the returned status message. Enter a language name supported by Configuration Manager. Returns the status message in the specified language, or a fallback representation such as a numeric code string on the Configuration Manager site where the status message is stored. Each site replicates the list of supported language names among its parents only, so the class library provides access to names of languages unknown to a site and returns them unaltered in any status message.*/
                #endregion
                SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();

                connection = new WqlConnectionManager(namedValues);

                if (string.IsNullOrEmpty(userName) || passWd == null)
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::Connect() - Either user name or passwd is null...");
                }
                if (string.IsNullOrEmpty(hostName))
                {
                    connection.Connect(Environment.MachineName);
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::Connect() - Connected to local sccm host:" + Environment.MachineName);
                }
                else if (string.IsNullOrEmpty(userName) && passWd == null)//if  both  cred are empty
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::Connect() - Connected to sccm host:" + hostName);
                    connection.Connect(hostName);
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, string.Format("SCCMProxy::Connect() - Connected to remote sccm host {0}, Credentials {1}", hostName, userName));
                    connection.Connect(hostName, userName,
                    passWd == null ? null : new string(passWd.ConvertToUnsecureString()));
                }
            }
            catch (SmsQueryException sqe)
            {
                // Same retry as the instance Connect: the WMI error for user credentials on a
                // local connection is answered by connecting to the host with no credentials.
                // errorString stays empty when the retry succeeds.
                if ((int)sqe.ErrorCode == unchecked((int)0x80041064))
                {
                    try
                    {
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::Connect() - Failed to connect with credentials. Now trying to connect using HostName");
                        SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();

                        connection = new WqlConnectionManager(namedValues);
                        connection.Connect(hostName);
                        return connection;
                    }
                    catch (Exception ex)
                    {
                        errorString = string.Format("Caught exception in Connect : {0}", ex.Message);
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Failed to connect locally - Error ", ex);
                        return null;
                    }
                }
                errorString = string.Format("Caught exception in Connect : {0}", sqe.Message);
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::Connect() - Failed to connect - Error ", sqe);
                return null;
            }
            catch (SmsException smsex)
            {
                errorString = string.Format("Caught exception in Connect : {0}", smsex.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::Connect() - Failed to connect - Error " + smsex.Message);
                return null;
            }
            catch (UnauthorizedAccessException unaee)
            {
                errorString = string.Format("Access Exception in Connect : {0}", unaee.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::Connect() -Failed to authenticate: Error " + unaee.Message);
                return null;
            }
            catch (Exception e)
            {
                errorString = string.Format("Generic Exception in Connect : {0}", e.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::Connect() -Failed to authenticate: Error " + e.Message + e.StackTrace);
                return null;
            }
            return connection;
        }
        /// <summary>
        /// Replaces the shared array with cnt empty slots; the events themselves are not created
        /// here.
        /// </summary>
        public static void CreateDoneEvents(int cnt)
        {
            _doneEvents = new ManualResetEvent[cnt];
        }
        #region SCCM 2012 OOB API
        /// <summary>
        /// Creates a new dynamic collection limited to the given collection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="limitToCollectionID"></param>
        /// <param name="newCollectionName"></param>
        /// <param name="newCollectionComment"></param>
        /// <param name="ownedByThisSite"></param>
        /// <param name="query"></param>
        /// <param name="ruleName"></param>
        /// <param name="validateQuery"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        public static bool CreateDynamicCollectionForSCCM2012(WqlConnectionManager connection, string limitToCollectionID, string newCollectionName, string newCollectionComment, bool ownedByThisSite, string query, string ruleName, bool validateQuery, out string errorString)
        {
            bool retVal = false;
            try
            {
                IResultObject newCollection = connection.CreateInstance("SMS_Collection");
                if (newCollection != null)
                {
                    #region init new collection
                    newCollection["Name"].StringValue = newCollectionName;
                    newCollection["Comment"].StringValue = newCollectionComment;
                    newCollection["OwnedByThisSite"].BooleanValue = ownedByThisSite;
                    newCollection["LimitToCollectionID"].StringValue = limitToCollectionID;
                    // The collection is saved before the query is validated, so when validation or
                    // adding the rule fails, the collection remains on the server without a
                    // membership rule.
                    newCollection.Put();
                    #endregion
                    // Get() reloads the object after Put() so that server-assigned properties are
                    // present on this instance before methods are invoked on it.
                    newCollection.Get();
                    if (validateQuery)
                    {
                        #region validateQuery
                        Dictionary<string, object> inParams = new Dictionary<string, object>();
                        inParams.Add("WQLQuery", query);
                        // A null result or a false return value counts as a failed validation.
                        // Validation happens only when validateQuery is true; otherwise the query
                        // goes straight into the rule and any error surfaces when the rule is added.
                        IResultObject validation_result = connection.ExecuteMethod("SMS_CollectionRuleQuery", "ValidateQuery", inParams);
                        if (validation_result == null || !validation_result["ReturnValue"].BooleanValue)
                        {
                            errorString = "Validation of query failed";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createDynamicCollection() " + errorString);
                            return retVal;
                        }
                        #endregion
                    }
                    IResultObject query_rule = connection.CreateInstance("SMS_CollectionRuleQuery");//prep collection rule thats will be added for collection
                    if (query_rule != null)
                    {
                        #region Add membership rule to collection
                        query_rule["QueryExpression"].StringValue = query;
                        query_rule["RuleName"].StringValue = ruleName;
                        Dictionary<string, Object> inParams = new Dictionary<string, Object>();
                        inParams.Add("collectionRule", query_rule);
                        // AddMembershipRule is called on the reloaded collection instance, which
                        // is why the Get() above is needed first.
                        IResultObject rule_result = newCollection.ExecuteMethod("AddMembershipRule", inParams);
                        if (rule_result == null)
                        {
                            errorString = "Unable to add membership rule for collection " + newCollectionName;
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Error " + errorString);
                        }
                        else
                        {
                            Dictionary<string, Object> inParams_refresh = new Dictionary<string, Object>();
                            // Only this collection is refreshed; subcollections are left alone.
                            inParams_refresh.Add("IncludeSubCollections", false);
                            newCollection.ExecuteMethod("RequestRefresh", inParams_refresh);
                            errorString = string.Empty;
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateDynamicCollection() - Created Collection " + newCollectionName + " successfully");
                            retVal = true;
                        }
                        #endregion
                    }
                    else
                    {
                        errorString = "Unable to create a query rule for collection";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Error " + errorString);
                    }
                }
                else
                {
                    errorString = "Unable to create subcollection of COLLROOT";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createDynamicCollection() " + errorString);
                }
            }
            catch (SmsException e)
            {
                errorString = string.Format("Failed to create collection. Error: {0}", e.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Failed to create coll " + newCollectionName + " : Error: " + e.Message);
            }
            // errorString is set on every path that reaches here; on success it is empty and
            // retVal is true.
            return retVal;
        }

        /// <summary>
        /// Create a new dynamic collection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="newCollectionName"></param>
        /// <param name="newCollectionComment"></param>
        /// <param name="ownedByThisSite"></param>
        /// <param name="query"></param>
        /// <param name="ruleName"></param>
        /// <param name="validateQuery"></param>
        /// <param name="errorString">Returns error messages. Empty on success</param>
        /// <returns></returns>
        public static bool CreateDynamicCollection(WqlConnectionManager connection, string newCollectionName, string newCollectionComment, bool ownedByThisSite, string query, string ruleName, bool validateQuery, out string errorString)
        {
            bool retVal = false;
            try
            {
                IResultObject newCollection = connection.CreateInstance("SMS_Collection");
                if (newCollection != null)
                {
                    #region init new collection
                    newCollection["Name"].StringValue = newCollectionName;
                    newCollection["Comment"].StringValue = newCollectionComment;
                    newCollection["OwnedByThisSite"].BooleanValue = ownedByThisSite;
                    newCollection.Put();
                    #endregion
                    // The reload after Put() is what fills in CollectionID, which the
                    // subcollection link below needs; without it subCollectionID would be read
                    // from a not yet populated object.
                    newCollection.Get();
                    #region add sub collection
                    IResultObject subCollectionLink = connection.CreateInstance("SMS_CollectToSubCollect");
                    if (subCollectionLink != null)
                    {
                        // Linking to COLLROOT places the new collection at the top level of the
                        // collection tree.
                        subCollectionLink["parentCollectionID"].StringValue = "COLLROOT";
                        subCollectionLink["subCollectionID"].StringValue = newCollection["CollectionID"].StringValue;
                        // The collection and its parent link are saved before the query is
                        // validated, so a failed validation or rule step leaves an empty
                        // collection on the server, and the method still returns false.
                        subCollectionLink.Put();
                        #endregion
                        #region validateQuery
                        if (validateQuery)
                        {
                            Dictionary<string, object> inParams = new Dictionary<string, object>();
                            inParams.Add("WQLQuery", query);
                            IResultObject validation_result = connection.ExecuteMethod("SMS_CollectionRuleQuery", "ValidateQuery", inParams);
                            if (validation_result == null || !validation_result["ReturnValue"].BooleanValue)
                            {
                                errorString = "Validation of query failed";
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createDynamicCollection() " + errorString);
                                return retVal;
                            }
                        }
                        #endregion
                        IResultObject query_rule = connection.CreateInstance("SMS_CollectionRuleQuery");//prep collection rule thats will be added for collection
                        if (query_rule != null)
                        {
                            #region Add membership rule to collection
                            query_rule["QueryExpression"].StringValue = query;
                            query_rule["RuleName"].StringValue = ruleName;
                            Dictionary<string, Object> inParams = new Dictionary<string, Object>();
                            inParams.Add("collectionRule", query_rule);
                            IResultObject rule_result = newCollection.ExecuteMethod("AddMembershipRule", inParams);
                            if (rule_result == null)
                            {
                                errorString = "Unable to add membership rule for collection " + newCollectionName;
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Error " + errorString);
                            }
                            else
                            {
                                Dictionary<string, Object> inParams_refresh = new Dictionary<string, Object>();
                                inParams_refresh.Add("IncludeSubCollections", false);
                                newCollection.ExecuteMethod("RequestRefresh", inParams_refresh);
                                errorString = string.Empty;
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateDynamicCollection() - Created Collection " + newCollectionName + " successfully");
                                retVal = true;
                            }
                            #endregion
                        }
                        else
                        {
                            errorString = "Unable to create a query rule for collection";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Error " + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Unable to create subcollection of COLLROOT";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createDynamicCollection() " + errorString);
                    }

                }
                else
                {
                    errorString = "Unable to create collection instance";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createDynamicCollection() " + errorString);
                }
            }
            catch (SmsException e)
            {
                errorString = string.Format("Failed to create collection. Error: {0}", e.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateDynamicCollection() - Failed to create coll " + newCollectionName + " : Error: " + e.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Create a new subcollection
        /// </summary>
        /// <param name="existingParentCollectionID"></param>
        /// <param name="newCollectionName"></param>
        /// <param name="newCollectionComment"></param>
        /// <param name="ownedByThisSite"></param>
        /// <param name="query"></param>
        /// <param name="ruleName"></param>
        /// <param name="validateQuery"></param>
        /// <param name="errorString"></param>
        /// <returns></returns>
        public static bool CreateSubCollection(WqlConnectionManager connection, string existingParentCollectionID, string newCollectionName, string newCollectionComment, bool ownedByThisSite, string query, string ruleName, bool validateQuery, out string errorString)
        {
            bool retVal = false;
            try
            {
                IResultObject newCollection = connection.CreateInstance("SMS_Collection");
                if (newCollection != null)
                {
                    #region init new collection
                    newCollection["Name"].StringValue = newCollectionName;
                    newCollection["Comment"].StringValue = newCollectionComment;
                    newCollection["OwnedByThisSite"].BooleanValue = ownedByThisSite;
                    newCollection.Put();
                    #endregion
                    // Same as in CreateDynamicCollection: the reload supplies the server-assigned
                    // CollectionID that is used to link the new collection under the parent.
                    newCollection.Get();
                    #region add sub collection
                    IResultObject subCollectionLink = connection.CreateInstance("SMS_CollectToSubCollect");
                    if (subCollectionLink != null)
                    {
                        subCollectionLink["parentCollectionID"].StringValue = existingParentCollectionID;
                        subCollectionLink["subCollectionID"].StringValue = newCollection["CollectionID"].StringValue;
                        subCollectionLink.Put();
                        #endregion
                        #region validateQuery
                        if (validateQuery)
                        {
                            Dictionary<string, object> inParams = new Dictionary<string, object>();
                            inParams.Add("WQLQuery", query);
                            IResultObject validation_result = connection.ExecuteMethod("SMS_CollectionRuleQuery", "ValidateQuery", inParams);
                            if (validation_result == null || !validation_result["ReturnValue"].BooleanValue)
                            {
                                errorString = "Validation of query failed";
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createSubCollection() " + errorString);
                                return retVal;
                            }
                        }
                        #endregion
                        IResultObject query_rule = connection.CreateInstance("SMS_CollectionRuleQuery");//prep collection rule thats will be added for collection
                        if (query_rule != null)
                        {
                            #region Add membership rule to collection
                            query_rule["QueryExpression"].StringValue = query;
                            query_rule["RuleName"].StringValue = ruleName;
                            Dictionary<string, Object> inParams = new Dictionary<string, Object>();
                            inParams.Add("collectionRule", query_rule);
                            IResultObject rule_result = newCollection.ExecuteMethod("AddMembershipRule", inParams);
                            if (rule_result != null)
                            {
                                // The refresh here targets the parent collection, found by
                                // existingParentCollectionID, rather than the new collection. If
                                // GetInstance returns null, the call below throws, and an
                                // exception that is not an SmsException is not caught by this
                                // method.
                                IResultObject parentCollection = connection.GetInstance("SMS_Collection.CollectionID='" + existingParentCollectionID + "'");
                                Dictionary<string, Object> inParams_refresh = new Dictionary<string, Object>();
                                inParams_refresh.Add("IncludeSubCollections", false);
                                parentCollection.ExecuteMethod("RequestRefresh", inParams_refresh);
                                errorString = string.Empty;
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createSubCollection()- Success : Coll " + newCollectionName);
                                retVal = true;
                            }
                            else
                            {
                                errorString = "Unable to add membership rule for collection ";
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateSubCollection() - Error " + errorString);
                            }
                            #endregion
                        }
                        else
                        {
                            errorString = "Unable to create new query rule for subcollection";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createSubCollection() " + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Unable to create subcollection under collid " + existingParentCollectionID;
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createSubCollection() " + errorString);
                    }

                }
                else
                {
                    errorString = "Unable to create collection instance " + newCollectionName;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createSubCollection() " + errorString);
                }
            }
            catch (SmsException e)
            {
                errorString = string.Format("Failed to create subcollection. Error: {0}", e.Message);
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::createSubCollection() -Failed to create coll {0} : Error : {1}", newCollectionName, e.Message));
            }
            return retVal;
        }
        /// <summary>
        /// Retrives CollectionID string for a given collection name
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="collectionName"></param>
        /// <returns>CollId if found, else empty</returns>
        public static string getCollectionID(WqlConnectionManager conn, string collectionName)
        {
            string retVal = string.Empty;

            if (string.IsNullOrEmpty(collectionName))
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionID() - CollectioName param is NULL : ");
                return retVal;
            }
            // WQL string literals use backslash escapes, so backslashes are doubled before quotes
            // are escaped; reversing the order would double the backslash added in front of each
            // quote. Example: a name O'Brien\Lab becomes O\'Brien\\Lab in the query.
            string query = string.Format("Select * from SMS_Collection WHERE Name='{0}'", collectionName.Replace("\\", "\\\\").Replace("'", "\\'"));

            try
            {
                var results = conn.QueryProcessor.ExecuteQuery(query);
                // When several collections share the name, each match overwrites retVal, so the ID
                // of the last row returned wins. With no match, the empty string is returned.
                foreach (IResultObject result in results)
                {
                    // Get() reloads the full object before CollectionID is read from the query
                    // result.
                    result.Get();
                    retVal = result["CollectionID"].StringValue;
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::getCollectionID() - Match:Collection ID is " + retVal);
                }
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getCollectionID() - Exception : " + e.Message);
            }
            return retVal;
        }

        #endregion
    }
    #endregion
}

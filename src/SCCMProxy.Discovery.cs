/*
 * Registers discovered servers with Configuration Manager and builds the collections they belong
 * to. CreateNewDDR and CreateNewDDRForImportTorritixServers connect with the caller's site
 * credentials and read the WSMan account stored on the site. They then hand the host import to a
 * worker and create collections on another thread. The first waits for both. The second returns at
 * once and reports the import result through WriteCompleted when it has handlers. CreateNewHost
 * runs on such a worker: it impersonates the caller's principal and holds a lock on the SCCMProxy
 * type for the whole import, while it rewrites the host's temporary WSMan account, reads its MAC
 * addresses and calls SMS_Site.ImportMachineEntry. CreateNonWinCollection and doesCollectionExist
 * work only against the site's SMS_Collection class.
 */
namespace sccmutilities
{
    using DLC.ConfigUtility.Common;
    using DLC.ConfigUtility.Types;
    using LookupTable = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>;
    using Microsoft.ConfigurationManagement.ManagementProvider;
    using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Management;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography;
    using System.Threading;
    using utils;
    using wsmanutilities;



    /// <summary>
    /// Class that contains methods pertaining to doing certain DRM operations in
    /// SCCM.
    /// </summary>
    public partial class SCCMProxy
    {
        /// <summary>
        /// Checks whether collectionName exists in SCCM DB
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="collName">name of the collection</param>
        /// <returns>True or False - Exists variable indicating whether collecitonName exists in DB or not</returns>
        public static bool doesCollectionExist(WqlConnectionManager connection, string collName)
        {
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::doesCollectionExist() Entered.");

            // Stays false unless the query succeeds and returns at least one row, so a null or
            // empty name, a query error and an exception all give false.
            bool Exists = false;
            string error = string.Empty;

            if (string.IsNullOrEmpty(collName))
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::doesCollectionExist() - CollectionName param is NULL : " );
                return Exists;
            }

            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. For example a\b'c becomes a\\b\'c. In the other order it
            // would become a\\b\\'c, and the quote would end the WQL string literal early.
            collName = collName.Replace("\\", "\\\\");

            //NOTE: The only escape character for WQL seems to be: \ which can be used to \\, \' etc . Also for DLC WMIProxy.dll, the CSharp string must be escaped again
            collName = collName.Replace("'", "\\'");

            // With the example above the query reads Select * from SMS_Collection WHERE
            // Name='a\\b\'c'.
            string strQuery = string.Format("Select * from SMS_Collection WHERE Name='{0}'", collName);

            try
            {

                // Every call waits five seconds before querying, so each existence check costs at
                // least that long.
                Thread.Sleep(5000);

	            // execWmiQueryWrapper reports failure through error rather than by throwing. A
	            // non-empty error means the returned list is ignored and the result is false.
	            List<IResultObject> SiteIDList = execWmiQueryWrapper(connection, strQuery, out error);

                if (string.IsNullOrEmpty(error))
                {
                    if ((SiteIDList != null) && (SiteIDList.Count > 0))
                    {
                        Exists = true;
                    }
                }
                else
                {
                    Exists = false;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::doesCollectionExist() " + error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed and leave Exists false, so a caller cannot
                // tell a failed query from a missing collection.
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::doesCollectionExist() - Exception : " + ex.Message);
            }

            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, string.Format("SCCMProxy::doesCollectionExist() Exiting with {0}", Exists));

            return Exists;
        }




        /// <summary>
        /// Imports one host into the site using the first entry of IPAddress and creates the
        /// collections, blocking until both threads finish. Returns true only when the host import
        /// reports no error; that error, or an earlier setup error, is left in errorString.
        /// </summary>
        public static bool CreateNewDDR(string hostName, string sccmHost,
                                        string sccmUser, SecureString sccmPass,
                                        string[] IPAddress, string[] IPSubnet,
                                        string[] MACAddress, string siteCode,
                                        string[] osNames, out string errorString)
        {
            string tempStr = string.Empty;
            // username and password receive the WSMan account read from the site, which
            // CreateNewHost writes onto the host. sccmUser and sccmPass serve for impersonation
            // and for the site connections.
            string username= string.Empty;
            SecureString password = null;
            bool skipCAcheck = false;
            bool skipCNcheck = false;
            bool retVal = false;
            WqlConnectionManager conn = null;
            // isLicensed is never changed in this method, so CreateNewHost and
            // createTorritixCollections receive false from here.
            bool isLicensed = false;
            errorString = string.Empty;

            // A name with no domain part is taken as a user with an empty domain.
            string[] usersplit = sccmUser.Contains("\\") ? sccmUser.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries) : new string[] { "", sccmUser };
            // Impersonation starts before the try block whose finally undoes it. For "corp\svc"
            // the split gives ["corp","svc"], so the call gets user svc and domain corp.
            ImpersonationV2 impobj = new ImpersonationV2();
            impobj.impersonateUser(usersplit[1], usersplit[0], sccmPass);
            try
            {
                // The principal is rebuilt from the current, impersonated identity, so threadIdent
                // below holds that identity and CreateNewHost can impersonate it again on its own
                // thread.
                Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "CreateNEWDDR() :" + Thread.CurrentPrincipal.Identity.Name +" : Env user: " + Environment.UserName);
            }
            catch (Exception exp)
            {
                // A failure here is only logged, and the import still goes ahead with whatever
                // principal the thread already had.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "CreateNEWDDR() : Error getting Identity" + exp.Message + exp.StackTrace);
            }

            try
            {
                //Get wsman username / password from SCCM DB
                //Useful for IPMI username/password
                conn = Connect(sccmHost, sccmUser, sccmPass, out errorString);
                // When no connection is made, Connect's own message is what the caller gets back
                // in errorString.
                if (conn == null)
                {
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDR(): " + errorString);
                    return retVal;
                }

                // When Connect returns a connection together with an error, the credential lookup
                // is skipped and the else branch below replaces that error with the generic
                // credentials message.
                if ((conn != null) && string.IsNullOrEmpty(errorString))
                {
                    // getWSManCredentials returns an error string that is empty on success. It
                    // fills username, password and the two certificate-check flags through the
                    // connector for sccmHost.
                    errorString = getWSManCredentials(conn, DLCIWMIConnector.GetDLCIWMIConnector(sccmHost), out username, out password, out skipCAcheck, out skipCNcheck);
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDR: User info from getWSManCredentialInfo: " + username);
                }
                
                if (string.IsNullOrEmpty(errorString))
                {
                    // An empty error is not enough: a missing user or password also ends the call
                    // with false.
                    if (string.IsNullOrEmpty(username) || password == null)
                    {
                        errorString = "WSMan credentials : user / password is null or empty";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDR(): " + errorString);
                        return retVal;
                    }

                    // Only IPAddress[0] is read. An empty array skips all thread work and returns
                    // false with an error message.
                    if (IPAddress.Length > 0)
                    {
                        // Captured on this thread so both delegates hand the impersonated
                        // principal to their workers.
                        IPrincipal threadIdent = Thread.CurrentPrincipal;
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDR: Calling CreateNewHost: IP " + IPAddress[0]);

                        // CreateNewHost runs on its own thread. tempStr is written by that thread
                        // and read once the thread is joined below.
                        ThreadStart hostThreadStart = delegate
                        {
                            // The temporary account comes from the class members iDracTempUName
                            // and iDracTempUPas. The site's WSMan account in username and password
                            // is the one CreateNewHost installs on the host.
                            tempStr = CreateNewHost(IPAddress[0],
                                                   iDracTempUName,
                                                   SecureStringHelper.GetSecureString(iDracTempUPas.ToCharArray()),
                                                   username,
                                                   password, hostName,
                                skipCAcheck, skipCNcheck, sccmHost, sccmUser,
                                sccmPass, threadIdent, isLicensed);
                        };


                        Thread hostThread = new Thread(hostThreadStart);
                        // hostThread runs CreateNewHost, which waits at least 30 seconds before
                        // its first SystemView read and holds the class lock for its whole run.
                        hostThread.Start();
                        
                        // The fixed 60-second wait gives CreateNewHost time to start before the
                        // collections are created.
                        Thread.Sleep(60000);
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDR: Creating Torritix Collections");

                        ThreadStart ts = null;
                        if (conn != null)
                        {
                            if (ts == null)
                            {
                                ts = delegate
                                {
                                    // createTorritixCollections reuses the same connection that
                                    // served the credential lookup, on a separate thread under
                                    // threadIdent.
                                    createTorritixCollections(conn, threadIdent, isLicensed);
                                };
                            }
                            Thread t = new Thread(ts);
                            t.Start();
                            // The collection thread is joined, so collection creation has finished
                            // before retVal is set.
                            t.Join();
                        }

                        // The host-import thread is joined too, so a failed import is returned
                        // as false with its error.
                        hostThread.Join();
                        // An empty tempStr means CreateNewHost finished without error. That
                        // includes a host with a single MAC, where the import stands and no DDR
                        // modification is attempted.
                        errorString = tempStr;
                        retVal = string.IsNullOrEmpty(tempStr);
                    }
                    else
                    {
                        errorString = "IP Address param is null / empty";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDR(): " + errorString);
                    }
                }
                else
                {
                    errorString = "Unable to get wsman credentials..Skipping DDR creation";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDR(): " + errorString);
                }
            }
            catch (SmsException ex)
            {
                // Only SmsException is handled here. errorString keeps whatever message was set
                // before the throw, and retVal stays false. Other exceptions propagate after the
                // finally block runs.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewDDR() " + errorString, ex);
            }
            finally
            {
                // Undone on every return above, too.
                impobj.impersonateUserUndo();
            }
            return retVal;
        }

        /// <summary>
        /// Creates WSMan objects by connecting to host using white card credentials
        /// Reads MacAddresses from host
        /// Imports host entry using via SMS_Site WMI method ImportMachineEntry()
        /// </summary>
        /// <param name="ipAddress">IP address of host to connect</param>
        /// <param name="tempUser">Temporary (white card) username or host</param>
        /// <param name="tempPass">Temporary (white card) password or host</param>
        /// <param name="userName">Username to use to create host entry</param>
        /// <param name="password">Password to use to create host entry</param>
        /// <param name="skipCAcheck">True if host uses selfsigned certs</param>
        /// <param name="skipCNcheck">True if host subject's CN is not same as FQDN (Name). Usually True</param>
        /// <param name="sccmHostName">SCCM Database host name</param>
        /// <param name="sccmUserName">SCCM Database UserName</param>
        /// <param name="sccmPassword">SCCM Database Password</param>
        /// <returns>Error string in case if for any reason the DDR could not be created</returns>
        public static string CreateNewHost(string ipAddress, string tempUser,
                                    SecureString tempPass, string userName,
                                    SecureString password, string hostName,
                                    bool skipCAcheck, bool skipCNcheck,
                                    string sccmHostName, string sccmUserName,
                                    SecureString sccmPassword, IPrincipal parentIdent,
                                    bool isLicensed)
        {
            // The returned value: an empty string means the host was imported. Each failing step
            // sets a message, and later steps are skipped.
            string errorString = string.Empty;
            string error = string.Empty;
            uint retryCount = 0;
            // Thirty seconds between SystemView attempts and between every credential or MAC
            // retry. In the worst case, three SystemView waits plus four credential and four MAC
            // retries add 90 + 120 + 120 = 330 seconds of sleeping.
            int SystemViewRetryInterval = 30000;
            bool ctempRetValue = false;
            string[] macList = null;
            string biosGUID = string.Empty;

            Dictionary<string, object> methodParams = new Dictionary<string, object>();

            //Thread assumes parent principal, assume SCCM server identity

            Thread.CurrentPrincipal = parentIdent;
            // The cast requires a principal whose identity is a WindowsIdentity, as CreateNewDDR
            // builds it. Any other identity type throws InvalidCastException before the try block.
            WindowsIdentity identity = (WindowsIdentity)parentIdent.Identity;
            // Impersonation is undone in the finally block, also on the early returns inside the
            // try block.
            WindowsImpersonationContext context = identity.Impersonate();

            //Create a temporary WSMan object to modify credentials to
            //enable externals to WSMan i.e. productdetection, DDR
            bool lockTaken = false;
            try
            {
                // Locking on the SCCMProxy type lets only one CreateNewHost run at a time in the
                // process, so concurrent discoveries import hosts one by one, sleeps included.
                System.Threading.Monitor.Enter(typeof(SCCMProxy), ref lockTaken);
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() - Acquired Lock in create of new host:" + hostName);

                // Both objects use the temporary account. A proxy with userName and password is
                // only built after modifyUserCredentials reports success.
                WSManProxy ctempWSMan = new WSManProxy(ipAddress, new AuthInfo(tempUser, tempPass, skipCAcheck, skipCNcheck));
                WSSystemView ctempSystemView = new WSSystemView(ipAddress, new AuthInfo(tempUser, tempPass, skipCAcheck, skipCNcheck));
                SystemView ctempSV = null;
                string servicetagiDRAC = string.Empty, nodeIDiDRAC = string.Empty;

                // If the temporary proxy does not initialise, the method returns at once without
                // reading the system view or changing credentials.
                if ((ctempWSMan != null) && (ctempWSMan.initStatus))
                {

                    // Each of the three attempts sleeps 30 seconds first, so even a first-try
                    // success costs 30 seconds. After three nulls, ctempSV stays null and the
                    // import goes on without GUID, model, service tag or node ID.
                    for (int i = 0; i < 3; i++)
                    {
                        Thread.Sleep(SystemViewRetryInterval);
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() SystemView enumeration during discovery. RETRY_COUNT = " + i);
                        // A null return is the only failure signal. The service tag and node ID
                        // are taken from the first non-null view.
                        ctempSV = ctempSystemView.GetSystemView();
                        if (ctempSV == null)
                        {
                            DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost() - Warning: Unable to get SystemView enumeration during discovery");
                            continue;
                        }
                        else
                        {

                            servicetagiDRAC = ctempSV.ServiceTag;
                            nodeIDiDRAC = ctempSV.NodeID;
                            
                            break;
                        }
                    }
                    
                    if (ctempSV == null)
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost() - Warning: Unable to get SystemView enumeration during discovery");
                    }

                    if ((ctempSV != null) && string.IsNullOrEmpty(ctempSV.PlatformGUID))
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost() - Warning: Unable to get SMBIOSGUID from IDRAC");
                    }
                    else if (ctempSV != null)
                    {
                        // PlatformGUID is upper-cased before conversion. A result equal to
                        // ZeroGUID is treated as no GUID, so SMBIOSGUID is left out of the import
                        // parameters below.
                        biosGUID = ConvertPlatformGUIDtoSMBIOSGUID(ctempSV.PlatformGUID.ToUpper());
                        if (biosGUID.Equals(ZeroGUID))
                        {
                            DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost() - Warning: Got an incorrect SMBIOSGUID from IDRAC");
                            biosGUID = string.Empty;
                        }
                        else
                        {
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() - SMBIOSGUID: " + biosGUID);
                        }
                    }

                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost()- Calling modifyUserCredentials. Modifying " + tempUser + " to " + userName);
                    
                    // For a userName containing @, the temporary account is changed with an empty
                    // name and a null password instead of userName and password.
                    if (userName.Contains("@") == true)
                        ctempRetValue = ctempWSMan.modifyUserCredentials(tempUser, tempPass, string.Empty, null, out error);
                    else
                        ctempRetValue = ctempWSMan.modifyUserCredentials(tempUser, tempPass, userName, password, out error);
                    
                    // A false result or any error text counts as failure. It starts up to four
                    // more attempts, five in all, each 30 seconds after the last.
                    if ((!ctempRetValue) || (!string.IsNullOrEmpty(error)))
                    {
                        DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost()-Failed, retrying");

                        // Retry for 4 times
                        while (retryCount < 4)
                        {
                            retryCount++;

                            // Wait for indicated time before retry
                            Thread.Sleep(SystemViewRetryInterval);
                            if (userName.Contains("@") == true)
                                ctempRetValue = ctempWSMan.modifyUserCredentials(tempUser, tempPass, string.Empty, null, out error);
                            else
                                ctempRetValue = ctempWSMan.modifyUserCredentials(tempUser, tempPass, userName, password, out error);

                            // Break, retry is successful
                            if (ctempRetValue && string.IsNullOrEmpty(error))
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() - Successfully modified temp credentials for " + ipAddress);
                                break;
                            }
                            else
                                DLCUtilLogger.Instance.WriteServerWarn(string.Empty, "SCCMProxy::CreateNewHost() - Failed to modify temp credentials. Retry[" + retryCount + "]" + error);

                        }
                        
                    }
                }
                else
                {
                    errorString = "Unable to create wsman obj to change temp credentials";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost() - Error:" + errorString);
                    return errorString;
                }

                // Only the boolean decides here, so a true result that came with error text from
                // the last attempt still proceeds.
                if (!ctempRetValue)
                {
                    errorString = "Unable to modify credentials..Not provisioning system";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost() - " + errorString);
                    return errorString;
                }

                //Create WSMan connection for host
                retryCount = 0;

                // This proxy logs in with the credentials just written to the host. If it cannot
                // initialise, the method reports that the MAC address could not be determined.
                WSManProxy wsmanObj = new WSManProxy(ipAddress, new AuthInfo(userName, password, skipCAcheck, skipCNcheck));
                if ((wsmanObj != null) && (wsmanObj.initStatus))
                {
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost()- Calling getHostMacAddresses");
                    macList = wsmanObj.getHostMacAddresses(out error);
                    // Up to four retries, 30 seconds apart. error is cleared before each one, so
                    // only the latest attempt's message counts.
                    if (!string.IsNullOrEmpty(error))
                    {
                        // Retry for 4 times
                        while (retryCount < 4)
                        {
                            retryCount++;

                            Thread.Sleep(SystemViewRetryInterval);
                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() - Retry wsman cmd #" + retryCount);

                            error = string.Empty;
                            macList = wsmanObj.getHostMacAddresses(out error);

                            if (string.IsNullOrEmpty(error))
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost() - getHostMac() No error on retry #" + retryCount);
                                break;
                            }
                        }
                    }
                    // An error that survives the retries is returned unchanged. A clean call that
                    // yields no MACs is reported with its own message.
                    if (!string.IsNullOrEmpty(error))
                    {
                        errorString = error;
                    }
                    else if ((macList != null) && (macList.Length > 0))
                    {
                        // Only the first MAC goes into the import record. The full list is used
                        // later, and only when it has more than one entry.
                        methodParams.Add("MACAddress", macList[0]);
                        methodParams.Add("NetbiosName", hostName);
                        methodParams.Add("OverwriteExistingRecord", false);

                        if (!string.IsNullOrEmpty(biosGUID))
                        {
                            methodParams.Add("SMBIOSGUID", biosGUID);
                        }

                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost()- Connecting to SCCM " + sccmHostName + ". User: " + sccmUserName);
                        // A new site connection is opened with sccmUserName and sccmPassword while
                        // the impersonated context is active. The same connection is handed to
                        // ModifyHostUsingDDR.
                        WqlConnectionManager sccmConn = Connect(sccmHostName, sccmUserName, sccmPassword, out error);
                        if ((sccmConn != null) && string.IsNullOrEmpty(error))
                        {

                            try
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "User name context:" + Thread.CurrentPrincipal.Identity.Name + " :Env user: " + Environment.UserName);

                                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost()- Calling ImportMachineEntry");
                                foreach (KeyValuePair<string, object> methodparam in methodParams)
                                {

                                    if (methodparam.Value != null)
                                    {
                                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateNewHost()- Calling ImportMachineEntry: Key=" + methodparam.Key + " Val=" + methodparam.Value.ToString());
                                    }
                                    else
                                    {
                                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::CreateNewHost()- Calling ImportMachineEntry: Key=" + methodparam.Key + " Val=NULL");
                                    }
                                }
                                IResultObject retVal = sccmConn.ExecuteMethod("SMS_Site", "ImportMachineEntry", methodParams);
                                // A result that isQueryResultNull judges empty is reported as a
                                // failure to import the host.
                                if (!(isQueryResultNull(retVal)) )
                                {
                                    // With two or more MACs, ModifyHostUsingDDR receives the whole
                                    // list together with the model, service tag and node ID read
                                    // earlier. A null SystemView passes a null model.
                                    if (macList.Length > 1)
                                    {
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost()- Calling ModifyHostUsingDDR");
                                        //using wsmanobject to perform the inventory operations
                                        error = ModifyHostUsingDDR(biosGUID, hostName, macList, ipAddress, ctempSV == null ? null : ctempSV.Model, sccmHostName, sccmUserName, sccmPassword, wsmanObj, sccmConn, isLicensed, servicetagiDRAC, nodeIDiDRAC);            
                                        if (!string.IsNullOrEmpty(error))
                                        {
                                            errorString = error;
                                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost():Can not modify host" + errorString);
                                        }
                                        else
                                        {
                                            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost():Successfully created Host & IDRAC DDR");
                                        }
                                    }
                                    else
                                    {
                                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost(): Not modifying host - only 1 MAC");
                                    }
                                }
                                else
                                {
                                    errorString = "Unable to import host " + hostName + " into SCCM";
                                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost():" + errorString);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the import or DDR step become the returned
                                // message. Exceptions elsewhere in the outer try are not caught
                                // and leave after the finally block runs.
                                errorString = ex.Message;
                                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost() Exception:" + errorString);
                            }
                        }
                        else
                        {
                            errorString = error;
                            DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost():" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Mac address for host " + hostName + " were NULL";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost():" + errorString);
                    }
                }
                else
                {
                    errorString = "Unable to determine mac address for host " + hostName;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewHost():" + errorString);
                }
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::CreateNewHost(): Releasing lock for thread:" + hostName);
            }
            finally
            {
                // lockTaken guards Exit, so an exception inside Monitor.Enter never leads to
                // releasing a lock that was not acquired.
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(typeof(SCCMProxy));
                }
                context.Undo();
            }                
            return errorString;
        }

        /// <summary>
        /// Starts the host import and the collection creation and returns without waiting for
        /// either. True means only that both were started, and the import result reaches callers
        /// through WriteCompleted rather than errorString.
        /// </summary>
        public static bool CreateNewDDRForImportTorritixServers(string hostName, string sccmHost,
                                       string sccmUser, SecureString sccmPass,
                                       string[] IPAddress, string[] IPSubnet,
                                       string[] MACAddress, string siteCode,
                                       string[] osNames, out string errorString,
                                       string collection, int idx, bool isLicensed,
                                       string serviceTag, string nodeID, string customcollection, string customcollectionqueryid)
        {
            // IPAddress, IPSubnet, MACAddress and osNames must all be non-null, because their
            // lengths are read here before any other check.
            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "CreateNewDDRForImportTorritixServers() Call: hostName=" + hostName + " IPAddress=" + IPAddress.Length + " IPSubnet=" + IPSubnet.Length + " MACAddress=" + MACAddress.Length + " osNames=" + osNames.Length);

            string tempStr = string.Empty;
            string username = string.Empty;
            SecureString password = null;
            bool skipCAcheck = false;
            bool skipCNcheck = false;
            bool retVal = false;
            WqlConnectionManager conn = null;
            errorString = string.Empty;

            try
            {
                // Unlike CreateNewDDR, this method does not impersonate sccmUser. The principal
                // handed to the workers is whatever identity the calling thread already runs
                // under.
                Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "CreateNewDDRForImportTorritixServers() :" + Thread.CurrentPrincipal.Identity.Name + " : Env user: " + Environment.UserName);
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "CreateNewDDRForImportTorritixServers() : Error getting Identity" + exp.Message + exp.StackTrace);
            }

            try
            {
                //Get wsman username / password from SCCM DB
                //Useful for IPMI username/password
                conn = Connect(sccmHost, sccmUser, sccmPass, out errorString);

                // A null connection or a Connect error skips the credential lookup. With a null
                // connection and an empty error, username stays empty and the check below returns
                // false.
                if ((conn != null) && string.IsNullOrEmpty(errorString))
                {
                    errorString = getWSManCredentials(conn, DLCIWMIConnector.GetDLCIWMIConnector(sccmHost), out username, out password, out skipCAcheck, out skipCNcheck);
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers: User info from getWSManCredentialInfo: " + username);
                }

                if (string.IsNullOrEmpty(errorString))
                {
                    if (string.IsNullOrEmpty(username) || password == null)
                    {
                        errorString = "WSMan credentials : user / password is null or empty";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers(): " + errorString);
                        return retVal;
                    }

                    if (IPAddress.Length > 0)
                    {

                        IPrincipal threadIdent = Thread.CurrentPrincipal;
                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers: Calling CreateNewHost: IP " + IPAddress[0]);

                        // Threadpool execution
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            // The work item captures tempStr, IPAddress and the credentials. The
                            // method has usually returned before it finishes, so the result is
                            // seen only through WriteCompleted.
                            tempStr = CreateNewHostForImportTorritixServers(IPAddress[0], username, password, hostName,
                                                                             skipCAcheck, skipCNcheck, sccmHost, sccmUser,
                                                                             sccmPass, threadIdent, collection, idx, isLicensed, serviceTag, nodeID, customcollection, customcollectionqueryid);
                            // mre is set only when WriteCompleted has handlers, five seconds after
                            // they are raised. With no handlers, the result string is dropped and
                            // mre is not set.
                            if (WriteCompleted != null)
                            {
                                WriteCompleted(new KeyValuePair<string, string>(IPAddress[0], tempStr));
                                Thread.Sleep(5000);
                                mre.Set();
                            }
                        });

                        DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers: Creating Torritix Collections");

                        // The collection thread is started but not joined, so it may still be
                        // running, or may fail, after true is returned.
                        ThreadStart ts = null;
                        if (conn != null)
                        {
                            if (ts == null)
                            {
                                ts = delegate
                                {
                                    InitiateImportColletionCreation(conn, threadIdent, collection, isLicensed, customcollection, customcollectionqueryid);
                                };
                            }
                            Thread t = new Thread(ts);
                            t.Start();
                        }

                        // Set as soon as both workers are queued or started, whatever the host
                        // import later reports.
                        retVal = true;
                    }
                    else
                    {
                        errorString = "IP Address param is null / empty";
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers(): " + errorString);
                    }
                }
                else
                {
                    errorString = "Unable to get wsman credentials..Skipping DDR creation";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers(): " + errorString);
                }
            }
            catch (SmsException ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewDDRForImportTorritixServers() " + errorString, ex);
            }

            return retVal;
        }

        /// <summary>
        /// Creates the named collection for a non-Windows OS when doesCollectionExist finds none.
        /// Returns true whenever Connect reports no error, including when the collection already
        /// existed or the connection was null.
        /// </summary>
        public static bool CreateNonWinCollection(string collection, string sccmHost,
                                      string sccmUser, SecureString sccmPass, out string errorString, string OSName)
        {
            bool retVal = false;
            WqlConnectionManager conn = null;
            errorString = string.Empty;
            try
            {
                Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "CreateNewDDRForImportTorritixServers() :" + Thread.CurrentPrincipal.Identity.Name + " : Env user: " + Environment.UserName);
            }
            catch (Exception exp)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "CreateNewDDRForImportTorritixServers() : Error getting Identity" + exp.Message + exp.StackTrace);
            }

            try
            {
                //Get wsman username / password from SCCM DB
                //Useful for IPMI username/password
                conn = Connect(sccmHost, sccmUser, sccmPass, out errorString);

                // A Connect error is replaced by the generic credentials message, so callers do
                // not see Connect's own text.
                if (string.IsNullOrEmpty(errorString))
                {
                    IPrincipal threadIdent = Thread.CurrentPrincipal;
                    DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers: Creating Torritix Collections");

                    // doesCollectionExist sleeps five seconds and returns false on any query
                    // error, so a failed check also leads to a creation attempt.
                    if ((conn != null) && !doesCollectionExist(conn, collection))
                    {
                        
                        // Runs on the calling thread under its current identity, unlike the
                        // collection work in the two DDR methods.
                        createCollectionsForNonWindows(conn, threadIdent, collection, OSName);
                    }
                    retVal = true;
                }
                else
                {
                    errorString = "Unable to get wsman credentials..Skipping DDR creation";
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "sccmProxy::CreateNewDDRForImportTorritixServers(): " + errorString);
                }
            }
            catch (SmsException ex)
            {
                // Only SmsException is caught here, leaving retVal false. Other exceptions reach
                // the caller.
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::CreateNewDDRForImportTorritixServers() " + errorString, ex);
            }

            return retVal;
        }
    }
}

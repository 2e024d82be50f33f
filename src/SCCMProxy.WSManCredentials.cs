/*
 * Looks up Configuration Manager data for a machine and manages one stored WS-Man credential
 * record. The lookups run WQL through the instance's wqlconnection and take only the first
 * matching SMS_R_IDRAC or SMS_R_System row. The credential methods read, update or create the
 * SMS_Torritix_Credentials row with ResourceID 1 through a DLCIWMIConnector. The password is
 * stored as text produced by GetSecureStringEncrypted and read back through
 * GetSecureStringDecrypted, and both are given a site code, so readers and writers depend on
 * getting matching site codes. Instance methods use the wqlconnection and _dlciConnector fields as
 * already set, while the static overloads take a connection or open one with Connect. SmsException
 * and ManagementException are caught and turned into an errorString; other exceptions reach the
 * caller.
 */
using System;
using System.Linq;
using System.Management;
using System.Security;
using sccmutilities;
using DLC.ConfigUtility.Common;
using Microsoft.ConfigurationManagement.ManagementProvider;
using DLC.ConfigUtility.Types;
using utils;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using wsmanutilities;

namespace sccmutilities
{
    public partial class SCCMProxy
    {
        #region Public API
        /// <summary>
        /// Returns true only when the first SMS_R_IDRAC row whose NetbiosName equals Hostname has a
        /// non-empty ProvisioningMethod. The value that was read is not handed back, so callers get
        /// only the bool, and errorString explains a false result.
        /// </summary>
        public bool getProvisionMethodFromHostname(string Hostname, out string errorString)
        {
            errorString = string.Empty;
            string provisioningMethod = string.Empty;

            // A null or empty hostname stops here with false before any query runs.
            if (string.IsNullOrEmpty(Hostname))
            {
                errorString = ("HostName param is NULL or Empty");
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() - Hostname param is NULL");
                return false;
            }

            // The hostname passes through EscapeWqlValue before it is placed inside the
            // single-quoted literal of the WHERE clause.
            string wqlQuery = "Select * from SMS_R_IDRAC where NetbiosName = '" + EscapeWqlValue(Hostname) + "'";

            // With no connection nothing is queried, provisioningMethod stays empty and the method
            // falls through to return false.
            if (wqlconnection != null)
            {
                try
                {
                    IResultObject iDRACObj = wqlconnection.QueryProcessor.ExecuteQuery(wqlQuery);
                    if (iDRACObj != null)
                    {
                        foreach (IResultObject iDRAC in iDRACObj)
                        {


                            // Get() reloads the row from the provider, so properties that the
                            // query result did not fill in can be read on the next line.
                            iDRAC.Get();
                            // A missing property becomes null, and the IsNullOrEmpty test below
                            // treats that the same as an empty value.
                            provisioningMethod = iDRAC["ProvisioningMethod"] != null ? iDRAC["ProvisioningMethod"].StringValue : null;
                            // Only the first row is used; if several machines share the
                            // NetbiosName, the rest are ignored.
                            break;
                        }

                        // Zero rows also leave provisioningMethod empty, so this one branch covers
                        // both "no such host" and "host without a provisioning method".
                        if (string.IsNullOrEmpty(provisioningMethod))
                        {
                            errorString = "No provisioningMethod in SMS_R_IDRAC";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getProvisionMethodFromHostname() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getProvisionMethodFromHostname() -: " + errorString);
                    }
                }
                catch (SmsException se)
                {
                    errorString = "Exception:" + se.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getProvisionMethodFromHostname() - Exception: " + se.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getProvisionMethodFromHostname() - ConnMgr param is NULL");
            }

            // Success depends only on whether a non-empty value was read; a populated errorString
            // always comes with false.
            if (!string.IsNullOrEmpty(provisioningMethod))
                return true;
            else
                return false;
        }


        /// <summary>
        /// Returns the SMBIOSGUID of the first SMS_R_System row with this NetbiosName. The error
        /// paths and a value equal to ZeroGUID return null, but an empty hostname returns
        /// string.Empty, so callers should test the result with IsNullOrEmpty rather than only
        /// against null.
        /// </summary>
        public string getSmBiosGuidFromHostname(string Hostname, out string errorString)
        {
            errorString = string.Empty;
            string smBiosGuid = string.Empty;

			if (string.IsNullOrEmpty(Hostname))
			{
				errorString = ("HostName param is NULL or Empty");
				DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() - Hostname param is NULL");
				return smBiosGuid;
			}

            // Same escaping rule as the provisioning lookup: the hostname is escaped before being
            // quoted into the WQL literal.
            string wqlQuery = "Select * from SMS_R_System where NetbiosName = '" + EscapeWqlValue(Hostname) + "'";

            if (wqlconnection != null)
            {
                try
                {
                    IResultObject system = wqlconnection.QueryProcessor.ExecuteQuery(wqlQuery);
                    if (system != null)
                    {
                        foreach (IResultObject sys in system)
                        {


                            // Get() loads the full row so that SMBIOSGUID can be read from it.
                            sys.Get();
                            // A missing SMBIOSGUID property yields null here, which turns into a
                            // null return at the end.
                            smBiosGuid = sys["SMBIOSGUID"] != null ? sys["SMBIOSGUID"].StringValue : null;
                            // The first matching system wins; duplicates by NetbiosName are not
                            // looked at.
                            break;
                        }

                        if (string.IsNullOrEmpty(smBiosGuid))
                        {
                            errorString = "No SMBIOSGUID in SMS_R_SYSTEM";
                            DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() -" + errorString);
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() -: " + errorString);
                    }
                }
                catch (SmsException se)
                {
                    errorString = "Exception:" + se.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() - Exception: " + se.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getSmBiosGuidFromHostname() - ConnMgr param is NULL");
            }

            // The final filter maps null, and a value equal to ZeroGUID, to null. String.Equals
            // compares ordinally and is case-sensitive, so only an exact match with ZeroGUID is
            // filtered out.
            if ((smBiosGuid != null) && (!smBiosGuid.Equals(ZeroGUID)))
            {
                return smBiosGuid;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Same lookup as getSmBiosGuidFromHostname, but it selects SMS_R_System by ResourceID and
        /// logs at info and error levels, passing resourceID as the first log argument. An empty
        /// resourceID returns string.Empty, and the other failure paths return null.
        /// </summary>
        public string GetSmBiosGuidFromResourceID(string resourceID, out string errorString)
        {
            errorString = string.Empty;
            string smBiosGuid = string.Empty;

            if(string.IsNullOrEmpty(resourceID)) 
            {
                errorString = ("HostName param is NULL or Empty");
                DLCUtilLogger.Instance.WriteServerError(resourceID, "Resource ID param is NULL");
                return smBiosGuid;
            }

            // The ResourceID is compared as a quoted string literal after escaping, in the same
            // way as the hostname queries.
            string wqlQuery = "Select * from SMS_R_System where ResourceID = '" + EscapeWqlValue(resourceID) + "'";

            if (wqlconnection != null)
            {
                try
                {
                    IResultObject system = wqlconnection.QueryProcessor.ExecuteQuery(wqlQuery);
                    if (system != null)
                    {
                        foreach (IResultObject sys in system)
                        {


                            sys.Get();
                            // Unlike the hostname variant, the property value is read directly and
                            // is not first tested for null.
                            smBiosGuid = sys["SMBIOSGUID"].StringValue;
                            break;
                        }

                        if (string.IsNullOrEmpty(smBiosGuid))
                        {
                            errorString = "No SMBIOSGUID in SMS_R_SYSTEM";
                            DLCUtilLogger.Instance.WriteServerInfo(resourceID, errorString);
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerInfo(resourceID, errorString);
                    }
                }
                catch (SmsException se)
                {
                    errorString = "Exception:" + se.Message;
                    DLCUtilLogger.Instance.WriteServerError(resourceID, " Exception in method: ", se.Message, se);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerError(resourceID, errorString);
            }

            // The result goes through the same null and ZeroGUID filter as the hostname variant.
            if ((smBiosGuid != null) && (!smBiosGuid.Equals(ZeroGUID)))
            {
                return smBiosGuid;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the ResourceId of the first SMS_R_System row with this NetbiosName as a string,
        /// or string.Empty. When no row matches, errorString is left empty, so an empty result with
        /// an empty errorString means "not found" rather than a failure.
        /// </summary>
        public string getresourceIdFromHostname(string Hostname, out string errorString)
        {
            errorString = string.Empty;
            string resourceId = string.Empty;

            if (string.IsNullOrEmpty(Hostname))
            {
                errorString = ("HostName param is NULL or Empty");
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getresourceIdFromHostname() - Hostname param is NULL");
            }

            string wqlQuery = "Select * from SMS_R_System where NetbiosName = '" + EscapeWqlValue(Hostname) + "'";

            if (wqlconnection != null)
            {
                try
                {
                    // Query failures that raise SmsException are reported through errorString, and
                    // resourceId keeps its empty default.
                    IResultObject system = wqlconnection.QueryProcessor.ExecuteQuery(wqlQuery);
                    if (system != null)
                    {
                        foreach (IResultObject sys in system)
                        {
                            sys.Get();
                            // StringValue turns the numeric ResourceId into its text form, so a
                            // caller that needs a number must parse it.
                            resourceId = sys["ResourceId"].StringValue;
                            break;
                        }
                    }
                    else
                    {
                        errorString = "Failed to execute query or query returned NULL";
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getResourceIdFromHostname() -: " + errorString);
                    }
                }
                catch (SmsException se)
                {
                    errorString = "Exception:" + se.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getResourceIdFromHostname() - Exception: " + se.Message);
                }
            }
            else
            {
                errorString = "Connection Manager param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getResourceIdFromHostname() - ConnMgr param is NULL");
            }
            return resourceId;
        }


        /// <summary>
        /// Delegates to the private static reader, which finds the site server from the connection
        /// and builds its own WMI connector; the skip flags that reader returns are discarded.
        /// </summary>
        [Obsolete("Do not use this method. Use the getWSManCredentials instead")]
        public static void getWSManCredentialInfo(WqlConnectionManager connection, out string userName, out SecureString password, out string errorString)
        {
            errorString =  getWSManCredentials(connection, out userName, out password);
        }

        /// <summary>
        /// Connects with the supplied site credentials and then reads the credential row, the
        /// password and both skip flags. All outputs are given defaults first, so they are still
        /// assigned when Connect fails, and in that case errorString holds whatever Connect
        /// reported.
        /// </summary>
        [Obsolete("Do not use this method. Use the getWSManCredentials instead")]
        public static void getWSManCredentialInfo(string hostname, string sccmUserName, SecureString sccmPasswd, out string userName, out SecureString password, out bool skipCAcheck, out bool skipCNcheck, out string errorString)
        {
            userName = String.Empty;
            skipCAcheck = false;
            skipCNcheck = false;
            password = null;
            // Connect assigns errorString; on success it is overwritten by the reader's result on
            // the next step.
            WqlConnectionManager connection = Connect(hostname, sccmUserName, sccmPasswd, out errorString);
            if (connection != null)
            {
                // The WMI connector is built from the same hostname that was used for the
                // connection.
                errorString =  getWSManCredentials(connection, DLCIWMIConnector.GetDLCIWMIConnector(hostname), out userName, out password, out skipCAcheck, out skipCNcheck);
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::getWSManCredentialInfo() - Connect() returned NULL");
            }
        }

        /// <summary>
        /// Instance wrapper that reads with the existing wqlconnection and builds a connector from
        /// that connection, not from _dlciConnector.
        /// </summary>
        [Obsolete("Do not use this method. Use the getWSManCredentials instead")]
        public void getWSManCredentialInfo(out string userName, out SecureString password, out string errorString)
        {
            userName = string.Empty;
            password = null;
            if (wqlconnection != null)
            {
                errorString = getWSManCredentials(wqlconnection, out userName, out password);
            }
            else
            {
                errorString = "SCCMProxy::getWSManCredentialInfo() - connection is null";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, errorString);
            }
        }

        /// <summary>
        /// Convenience overload that reads the credential but drops the two skip flags.
        /// </summary>
        public string getWSManCredentials(out string userName, out SecureString password)
        {
            bool skipCAcheck = false, skipCNcheck = false;
            return getWSManCredentials(out userName, out password, out skipCAcheck, out skipCNcheck);
        }

        /// <summary>
        /// Reads username, password and skip flags from the credential row through _dlciConnector.
        /// The flags start as true here, unlike the static reader where they start as false, and
        /// they keep that default when no row exists, when the password is missing or when a flag
        /// property is null. An empty return string does not prove that a credential was found,
        /// because zero rows or a null password are only logged, so also check password.
        /// </summary>
        public string getWSManCredentials(out string userName, out SecureString password, out bool skipCAcheck, out bool skipCNcheck)
        {
            userName = String.Empty;
            string errorString = String.Empty;
            
            password = null;
            SecureString securePassword = null;
            skipCAcheck = true;
            skipCNcheck = true;
            if (_dlciConnector != null)
            {
                // ResourceID=1 is the fixed key that CreateWsManCredentialInfo writes, so this
                // query finds the row that method created.
                string wqlQuery = "SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1";


                try
                {
                    ManagementObjectCollection instances = _dlciConnector.GetInstances(wqlQuery);
                    if (instances != null)
                    {
                        // The loop has no break, so if several rows come back, the last one sets
                        // the outputs.
                        foreach (System.Management.ManagementObject instance in instances)
                        {
                            instance.Get();
                            userName = instance["Username"].ToString();

                            if( instance[PASSWORD] != null )
                            {
                                // Trim('\0') removes NUL characters at either end of the stored
                                // text before it is copied into the SecureString.
                                securePassword = SecureStringHelper
                                    .GetSecureString(instance[PASSWORD].ToString().Trim('\0').ToCharArray());
                            }
                            else
                            {
                                securePassword = null;
                            }
                            
                            if(securePassword != null)
                            {
                                // The site code is fetched per row and only when a password
                                // exists; it is handed to the decryption call on the next line.
                                string sccmSiteCode = getSmsSiteCode();

                                password = securePassword.GetSecureStringDecrypted(sccmSiteCode);
                                if (instance["skipCAcheck"] != null)
                                {
                                    // bool.Parse accepts "True" or "False" in any letter case; any
                                    // other text throws FormatException, which the
                                    // ManagementException handler below does not catch.
                                    skipCAcheck = bool.Parse(instance["skipCAcheck"].ToString());
                                }

                                if (instance["skipCNcheck"] != null)
                                {
                                    skipCNcheck = bool.Parse(instance["skipCNcheck"].ToString());
                                }
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() - Error: Password returned from WMI is NULL or empty");
                            }
                        }
                    }
                    else
                    {
                        errorString = ("Failed to execute Query | query returned NULL");
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() -" + errorString);
                    }
                }
                catch (ManagementException me)
                {
                    errorString = "Exception:" + me.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() - Exception: " + me.Message);
                }
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentialInfo() - ConnectionMgr param is NULL");
                errorString = ("ConnectionMgr Param is NULL");
            }
            return errorString;
        }




        /// <summary>
        /// Finds the site server name from the connection, builds a WMI connector for it, and
        /// discards the skip flags from the full reader.
        /// </summary>
        private static string getWSManCredentials(ConnectionManagerBase connection, out string userName, out SecureString password)
        {
            bool skipCAcheck = false, skipCNcheck = false;
            return getWSManCredentials(connection, DLCIWMIConnector.GetDLCIWMIConnector(SCCMProxy.GetSiteServerName (connection)), out userName, out password, out skipCAcheck, out skipCNcheck);
        }

        /// <summary>
        /// Static form of the instance reader. The connector is passed in, the site code comes from
        /// the given connection, and both flags default to false. When a password is present, the
        /// flags are read from the row without a null test, so a row with a password must also have
        /// both flag properties set.
        /// </summary>
        private static string getWSManCredentials(ConnectionManagerBase wqlConnection, DLCIWMIConnector dlciConnector, out string userName, out SecureString password, out bool skipCAcheck, out bool skipCNcheck)
        {
            userName = String.Empty;
            skipCNcheck = false;
            skipCAcheck = false;
            string errorString = String.Empty;

            password = null;
            SecureString securePassword = null;

            // Only the connector is guarded; wqlConnection is used later for the site-code lookup.
            if (dlciConnector != null)
            {
                string wqlQuery = "SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1";

                try
                {
                    ManagementObjectCollection instances = dlciConnector.GetInstances(wqlQuery);
                    if (instances != null)
                    {
                        foreach (System.Management.ManagementObject instance in instances)
                        {
                            instance.Get();
                            userName = instance["Username"].ToString();

                            if( instance[PASSWORD] != null )
                            {
                                securePassword = SecureStringHelper
                                    .GetSecureString(instance[PASSWORD].ToString().Trim('\0').ToCharArray());
                            }
                            else
                            {
                                securePassword = null;
                            }
                            
                            if(securePassword != null)
                            {
                                // The site code is logged at debug level before decryption, which
                                // helps match it against the code that was used when the password
                                // was written.
                                string sccmSiteCode = getSmsSiteCode(wqlConnection);
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "Site code:" + sccmSiteCode);

                                password = securePassword.GetSecureStringDecrypted(sccmSiteCode);
                                // Same bool.Parse rule as the instance reader: text other than a
                                // true or false literal throws FormatException, and this handler
                                // does not catch it.
                                skipCAcheck = bool.Parse(instance["skipCAcheck"].ToString());
                                skipCNcheck = bool.Parse(instance["skipCNcheck"].ToString());

                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "From WMI " + skipCAcheck.ToString() + ":" + skipCNcheck.ToString());
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() - Error:Password returned from WMI is NULL or empty");
                            }
                        }
                    }
                    else
                    {
                        errorString = ("Failed to execute Query | query returned NULL");
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() -" + errorString);
                    }
                }
                catch (ManagementException me)
                {
                    errorString = "Exception:" + me.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials()", me);
                }
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentialInfo() - ConnectionMgr param is NULL");
                errorString = ("ConnectionMgr Param is NULL");
            }
            return errorString;
        }



    

        /// <summary>
        /// Same read as the static getWSManCredentials, but the site code comes from
        /// getSmsSiteCodeFromRegistry instead of a query over the connection. The null guard tests
        /// wqlConnection, while the query goes through dlciWMIConnector. Flags default to false and
        /// are taken from the row only when a password is present.
        /// </summary>
        private static string getWSManCredentialsForDiscovery(ConnectionManagerBase wqlConnection, DLCIWMIConnector dlciWMIConnector, out string userName, out SecureString password, out bool skipCAcheck, out bool skipCNcheck)
        {
            userName = String.Empty;
            skipCNcheck = false;
            skipCAcheck = false;
            string errorString = String.Empty;

            password = null;
            SecureString securePassword = null;

            if (wqlConnection != null)
            {
                string wqlQuery = "SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1";

                try
                {
                    ManagementObjectCollection instances = dlciWMIConnector.GetInstances(wqlQuery);
                    if (instances != null)
                    {
                        foreach (System.Management.ManagementObject instance in instances)
                        {
                            instance.Get();
                            userName = instance["Username"].ToString();

                            if (instance[PASSWORD] != null)
                            {
                                securePassword = SecureStringHelper
                                    .GetSecureString(instance[PASSWORD].ToString().Trim('\0').ToCharArray());
                            }
                            else
                            {
                                securePassword = null;
                            }

                            if (securePassword != null)
                            {
                                // Because the registry supplies the site code here, decryption
                                // succeeds only if the registry value matches the one used when
                                // the password was written.
                                string sccmSiteCode = getSmsSiteCodeFromRegistry();
                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "Site code:" + sccmSiteCode);

                                password = securePassword.GetSecureStringDecrypted(sccmSiteCode);
                                skipCAcheck = bool.Parse(instance["skipCAcheck"].ToString());
                                skipCNcheck = bool.Parse(instance["skipCNcheck"].ToString());

                                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "From WMI " + skipCAcheck.ToString() + ":" + skipCNcheck.ToString());
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() - Error:Password returned from WMI is NULL or empty");
                            }
                        }
                    }
                    else
                    {
                        errorString = ("Failed to execute Query | query returned NULL");
                        DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials() -" + errorString);
                    }
                }
                catch (ManagementException me)
                {
                    errorString = "Exception:" + me.Message;
                    DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentials()", me);
                }
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "SCCMProxy::getWSManCredentialInfo() - ConnectionMgr param is NULL");
                errorString = ("ConnectionMgr Param is NULL");
            }
            return errorString;
        }




        /// <summary>
        /// Updates username and password and resets both skip flags to false.
        /// </summary>
        public void setWSManCredentialInfo(string userName, SecureString userPIN, out string errorString)
        {
            setWSManCredentialInfo(userName, userPIN, false, false, out errorString);
        }

        /// <summary>
        /// Overwrites username, password and both flags on every existing ResourceID=1 row and
        /// commits each row with Put. Nothing is created when no row exists: errorString stays
        /// empty and nothing is written, so the row must first come from CreateWsManCredentialInfo.
        /// The username and credential are validated before any WMI access, and the site code is
        /// fetched once before the loop.
        /// </summary>
        public void setWSManCredentialInfo(string userName, SecureString credentialPin, bool skipCAcheck, bool skipCNcheck, out string errorString)
        {
            errorString = String.Empty;
            string encryptedSecurePassword = String.Empty;

            if(_dlciConnector != null) 
            {
                // only proceed if userName and pin are not empty
                if (String.IsNullOrEmpty(userName) || (credentialPin == null) )
                {
                    errorString = "Either username or password is NULL";
                    DLCUtilLogger.Instance.WriteServerDebug("SCCMProxy::setWSManCredentialInfo() -", errorString);

                    return;
                }


                string wqlQuery = "SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1";
                try
                {
                    // This writer gets the site code from wqlconnection, so readers must arrive at
                    // the same value to decrypt what is stored here.
                    string sccmSiteCode = getSmsSiteCode (wqlconnection);
                    ManagementObjectCollection instances = _dlciConnector.GetInstances(wqlQuery);
                    if (instances != null)
                    {
                        foreach (System.Management.ManagementObject instance in instances)
                        {
                            instance.Get();
                            instance["Username"] = userName;

                            // The password is encrypted again for each row, using the site code
                            // fetched above.
                            encryptedSecurePassword = credentialPin.GetSecureStringEncrypted(sccmSiteCode);

                            if (!String.IsNullOrEmpty(encryptedSecurePassword))
                            {
                                instance[PASSWORD] = encryptedSecurePassword;
                            }
                            else
                            {
                                DLCUtilLogger.Instance.WriteServerInfo(String.Empty, "SCCMProxy::setWSManCredentialInfo() -Saving credentials to WMI..not enc.");

                                instance[PASSWORD] = credentialPin;
                            }
                            // The flags are always overwritten alongside the password, so calling
                            // the short overload clears any flags that were set before.
                            instance["skipCAcheck"] = skipCAcheck;
                            instance["skipCNcheck"] = skipCNcheck;
                            // Put sends the changed properties back to WMI; without it the
                            // assignments above change only the local object.
                            instance.Put();

                            // The working copy of the ciphertext is cleared after each row and
                            // once more after the try block.
                            encryptedSecurePassword = String.Empty;
                        }
                    }
                    else
                    {
                        errorString = ("Failed to execute Query | query returned NULL");
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setWSManCredentialInfo() -" + errorString);
                    }
                }
                catch (ManagementException me)
                {
                    errorString = "Exception:" + me.Message;
                    DLCUtilLogger.Instance.WriteServerError(String.Empty, "SCCMProxy::setWSManCredentialInfo() - Exception: ", me.Message, me);
                }
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::setWSManCredentialInfo() - ConnectionMgr param is NULL");
                errorString = "ConnectionMgr param is NULL";
            }
            encryptedSecurePassword = String.Empty;
        }

        /// <summary>
        /// Changes only the two skip flags on existing ResourceID=1 rows and leaves username and
        /// password untouched. With no row present, nothing is written and no error is reported.
        /// </summary>
        public void setWSManCredentialInfo(bool skipCAcheck, bool skipCNcheck, out string errorString)
        {
            errorString = String.Empty;
           

            if (_dlciConnector != null)
            {
               
                string wqlQuery = "SELECT * from SMS_Torritix_Credentials WHERE ResourceID=1";
                try
                {
                    string sccmSiteCode = getSmsSiteCode(wqlconnection);
                    ManagementObjectCollection instances = _dlciConnector.GetInstances(wqlQuery);
                    if (instances != null)
                    {
                        foreach (System.Management.ManagementObject instance in instances)
                        {
                            instance.Get();
                            instance["skipCAcheck"] = skipCAcheck;
                            instance["skipCNcheck"] = skipCNcheck;
                            // Each row is committed on its own; if an exception is thrown midway,
                            // rows already Put stay updated.
                            instance.Put();
                        }
                    }
                    else
                    {
                        errorString = ("Failed to execute Query | query returned NULL");
                        DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setWSManCredentialInfo() -" + errorString);
                    }
                }
                catch (ManagementException me)
                {
                    errorString = "Exception:" + me.Message;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::setWSManCredentialInfo() - Exception: " +me.Message);
                }
            }
            else
            {
                DLCUtilLogger.Instance.WriteServerDebug(String.Empty, "SCCMProxy::setWSManCredentialInfo() - ConnectionMgr param is NULL");
                errorString = "ConnectionMgr param is NULL";
            }
           
        }


        /// <summary>
        /// Creates the credential row with both skip flags set to false.
        /// </summary>
        public void CreateWsManCredentialInfo(string userName, SecureString userPIN, out string errorString)
        {
            CreateWsManCredentialInfo(userName, userPIN, false, false, out errorString);
        }

        /// <summary>
        /// Creates a new SMS_Torritix_Credentials instance keyed ResourceID 1. The checks run in
        /// order: connector, then inputs, then site code. Each failure returns early with
        /// errorString set, before any WMI instance is created.
        /// </summary>
        public void CreateWsManCredentialInfo(string userName, SecureString userPIN, bool skipCAcheck, bool skipCNcheck, out string errorString)
        {
            errorString = String.Empty;

            // connection required for everything
            if (_dlciConnector == null)
            {
                errorString = "connection is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createWSManCredentialInfo() -" + errorString);
                userPIN = null;
                return;
            }

            // only proceed if userName and pin are not empty
            if (String.IsNullOrEmpty(userName) || (userPIN == null))
            {
                errorString = "Either username or password is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createWSManCredentialInfo() -" + errorString);
                userPIN = null;
                return;
            }

            try
            {
                string sccmSiteCode = getSmsSiteCode();
                // The site code is the input to GetSecureStringEncrypted below, so an empty one
                // stops the method before anything is created.
                if (String.IsNullOrEmpty(sccmSiteCode))
                {
                    errorString = "Site code value is null or an empty string";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createWSManCredentialInfo() -" + errorString);
                    userPIN = null;
                    return;
                }
                DLCUtilLogger.Instance.WriteServerInfo("SCCMProxy::createWSManCredentialInfo() -", "Before create instance of Torritix Creds");
                // CreateInstance returns an unsaved object; nothing exists in WMI until Put runs
                // at the end.
                ManagementObject cObj = _dlciConnector.CreateInstance("SMS_Torritix_Credentials");
                DLCUtilLogger.Instance.WriteServerInfo("SCCMProxy::createWSManCredentialInfo() -", "After create instance of Torritix Creds");
                if (cObj == null)
                {
                    errorString = "Unable to create instance of SMS_Torritix_Credentials";
                    DLCUtilLogger.Instance.WriteServerDebug("SCCMProxy::createWSManCredentialInfo() -", errorString);
                    userPIN = null;
                    return;
                }
                cObj["Username"] = userName;

                //Converting to secure password
                DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "SCCMProxy::createWSManCredentialInfo() -Encrypting");

                // The ciphertext is produced with the site code from getSmsSiteCode(), which the
                // instance reader also uses, so the two agree on the site code.
                string encryptedSecurePassword = userPIN.GetSecureStringEncrypted(sccmSiteCode);

                if (!String.IsNullOrEmpty(encryptedSecurePassword))
                {
                    cObj[PASSWORD] = encryptedSecurePassword;
                    encryptedSecurePassword = String.Empty;
                }
                else
                {
                    cObj[PASSWORD] = userPIN;
                    DLCUtilLogger.Instance.WriteServerWarn(String.Empty, "SCCMProxy::createWSManCredentialInfo() -Unable to encrypt password - storing as plaintext");
                }


                cObj["skipCAcheck"] = skipCAcheck;
                cObj["skipCNcheck"] = skipCNcheck;
                // ResourceID is set to 1 so that the ResourceID=1 queries used by every reader and
                // updater in this class find this row.
                cObj[RESOURCEID] = 1;
                cObj.Put();
            }
            catch (ManagementException me)
            {
                // The stack trace is appended to errorString, while the log line carries only the
                // message.
                errorString = "Exception:" + me.Message + me.StackTrace;
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::createWSManCredentialInfo() - Exception: " + me.Message);
            }
        }


        /// <summary>
        /// Checks that the iDRAC host name is not empty before connecting, then connects with the
        /// given site credentials and delegates to the connection overload. It returns false when
        /// the host name is empty or Connect fails, and in the Connect case a fixed message
        /// replaces the error text that Connect produced.
        /// </summary>
        public static bool updateIdracOSStatus(string hostname, string userName, SecureString password,
                string idracHostName, bool osDeployed, out string errorString)
        {
            bool ret = false;
            if (String.IsNullOrEmpty(idracHostName))
            {
                errorString = "iDracHostName param is NULL";
                DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::updateIDracOSStatus() -" + errorString);
            }
            else
            {
                // Connect assigns errorString; the value it leaves is used only when the
                // connection overload is not reached.
                WqlConnectionManager connection = SCCMProxy.Connect(hostname, userName, password, out errorString);
                if (connection != null)
                {
                    ret = updateIdracOSStatus(connection, idracHostName, osDeployed, out errorString);
                }
                else
                {
                    errorString = "Connect() returned NULL";
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "SCCMProxy::updateIdracOSStatus() - Connect() returned NULL");
                }
            }
            return ret;
        }

        public static bool updateIdracOSStatus(WqlConnectionManager connection, string idracHostName,
                bool osDeployed, out string errorString)
        {
            errorString = string.Empty;
            return true;
        }



        #endregion
    }
}

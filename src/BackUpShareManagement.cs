/*
 * Stores, looks up and removes records of export shares and backup file settings as instances of a
 * WMI class reached through a DLCIWMIConnector. Each instance chooses its connector target when it
 * is constructed. The target is an explicit host, the site server of a connection manager, or the
 * registry install type combined with the static siteServerName. persist writes one record under a
 * random integer ResourceID and can fold a schedule name into the Ip property as a prefix. fetch
 * reads matching records back into new instances and splits that prefix off again with GetIPValue,
 * and the delete overloads remove records matched on their stored values. Every query value passes
 * through EscapeWql before it is placed inside a quoted WQL literal.
 */
using System;
using System.Security.Cryptography;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Collections.Generic;
using System.Management;
using DLC.ConfigUtility.Common;
using DLC.ConfigUtility.Types;
using sccmutilities.Properties;
using utils;
using System.Linq;

namespace sccmutilities
{
    /// <summary>
    /// This class is for managing the share and backupfiles created in the export wizard
    /// </summary>
    public class BackUpShareManagement
    {

        /// <summary>
        /// Assign this value for the site system name.
        /// </summary>
        public static string siteServerName { get; set; }

        /// <summary>
        /// PROPERTY : Holds the Share name.
        /// </summary>
        public string SHARE
        {
            get { return _shareName; }
            set { _shareName = value; }
        }

        public string FILELOCATION
        {
            get { return _backupFileLocation; }
            set { _backupFileLocation = value; }
        }

        /// <summary>
        /// PROPERTY: holds the Export Prefix
        /// </summary>
        public string FILEPREFIX
        {
            get { return _backupFilePrefix; }
            set { _backupFilePrefix = value; }
        }

        /// <summary>
        /// fetch copies this from the LaunchContext property, and both fetch and delete filter
        /// records on the same value.
        /// </summary>
        public string CTX
        {
            get { return _launchContext; }
            set { _launchContext = value; }
        }

        /// <summary>
        /// fetch fills this with Int32.Parse of the stored ResourceID, so it holds the same record
        /// identifier in numeric form.
        /// </summary>
        public int KEY
        {
            get { return _key; }
            set { _key = value; }
        }

        /// <summary>
        /// fetch fills this with the address part of the stored Ip value, after GetIPValue has
        /// removed any schedule prefix.
        /// </summary>
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        private string _resourceID = string.Empty;

        /// <summary>
        /// Gets the ResourceID from the WMI class
        /// </summary>
        public string ResourceID
        {
            get { return _resourceID; }
            set { _resourceID = value; }
        }

        public const string SCHEDULEPREFIX = "schedule_";
        /// <summary>
        /// These are the names of the WMI properties that persist writes and that fetch and delete
        /// read or filter on, so they must match the property names of the WMI class exactly.
        /// </summary>
        protected const string RESOURCEID = "ResourceID";
        protected const string SHARENAME = "ShareName";
        protected const string BACKUPFILELOCATION = "BackupFileLocation";
        protected const string BACKUPFILEPREFIX = "BackupFilePrefix";
        protected const string LAUNCHCONTEXT = "LaunchContext";
        protected const string IPADDRESS = "Ip";
        public const string ONETIME = "ONETIME";
        public const string RECUR = "RECUR";
        /// <summary>
        /// This is passed as the prefix argument to the logger when persist fails. It stays empty
        /// unless a derived class assigns it.
        /// </summary>
        protected string logPrefix = string.Empty;

        private string _ip;
        private string _shareName;
        private string _backupFileLocation;
        private string _backupFilePrefix;
        private string _launchContext;
        private int _key;
        /// <summary>
        /// Every WMI create, query and delete goes through this connector. It stays null when the
        /// parameterless constructor sees an install type other than STANDALONE or CAS.
        /// </summary>
        private DLCIWMIConnector _dlciConnection;

        /// <summary>
        /// Constructor
        /// </summary>
        public BackUpShareManagement( )
        {
            SCCMProxy proxy = new SCCMProxy();
            // The install type read from the registry decides which host the connector below
            // targets.
            SmsInstallType retVal = RegistryRef.getRegistryRef(false).SmsSetupType;

            // A standalone site is reached locally by passing an empty host name. A CAS install
            // goes to the server held in the static siteServerName.
            if (retVal == SmsInstallType.STANDALONE)
            {
                this._dlciConnection = DLCIWMIConnector.GetDLCIWMIConnector(string.Empty);
            }
            if (retVal == SmsInstallType.CAS)
            {
                this._dlciConnection = DLCIWMIConnector.GetDLCIWMIConnector(siteServerName);
            }
        }

        /// <summary>
        /// Constructor to create the Wmi connection with given hostname
        /// </summary>
        public BackUpShareManagement(string hostname)
        {
            this._dlciConnection = DLCIWMIConnector.GetDLCIWMIConnector(hostname);
        }

        /// <summary>
        /// Constructor to create the Wmi connection with given connection manager
        /// </summary>
        public BackUpShareManagement(WqlConnectionManager connection)
        {
            // The site server name is resolved from the existing connection manager, and the WMI
            // connector is opened against that server.
            this._dlciConnection = DLCIWMIConnector.GetDLCIWMIConnector(SCCMProxy.GetSiteServerName(connection));
        }

        /// <summary>
        /// Persists the Data to the management point
        /// </summary>
        public bool persist(string ip, string shareName, string launchContext,string backuplocation, string backupprefix)
        {
            try
            {
                // This creates an unsaved instance of the WMI class, and nothing is stored until
                // Put runs. When the result is null, the property writes and Put are skipped.
                ManagementObject managementObject = this._dlciConnection.CreateInstance(
                    "SMS_Torritix_ImportExportServerProfile_BackupFile_Information");
                if (managementObject != null)
                {

                    // Four random bytes are turned into one Int32 by BitConverter, so the
                    // ResourceID can be any value in the full int range, including negative
                    // values.
                    byte[] key = new byte[4];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(key);
                    }

                    // The stored ResourceID is a random draw from the generator; fetch later parses
                    // it back with Int32.Parse, so it must stay an integer.
                    managementObject[RESOURCEID] = BitConverter.ToInt32(key, 0);
                    managementObject[SHARENAME] = shareName;
                    managementObject[BACKUPFILELOCATION] = backuplocation;
                    managementObject[BACKUPFILEPREFIX] = backupprefix;
                    managementObject[LAUNCHCONTEXT] = launchContext;
                    managementObject[IPADDRESS] = ip;
                    // Put commits the new instance to the WMI repository. Any exception from the
                    // connector or from the commit is logged, and the method then reports false.
                    managementObject.Put();
                }
                return true;
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, logPrefix, ex);
                return false;
            }        
        }

        /// <summary>
        /// Persists the Data to the management point with given schedule
        /// </summary>
        public bool persist(string ip, string shareName, string launchContext, string backuplocation, string backupprefix, string schedule)
        {
            try
            {
                ManagementObject managementObject = this._dlciConnection.CreateInstance(
                    "SMS_Torritix_ImportExportServerProfile_BackupFile_Information");
                if (managementObject != null)
                {

                    byte[] key = new byte[4];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(key);
                    }

                    managementObject[RESOURCEID] = BitConverter.ToInt32(key, 0);
                    managementObject[SHARENAME] = shareName;
                    managementObject[BACKUPFILELOCATION] = backuplocation;
                    managementObject[BACKUPFILEPREFIX] = backupprefix;
                    managementObject[LAUNCHCONTEXT] = launchContext;
                    // With a schedule, the stored Ip becomes schedule_ip; for example, schedule
                    // RECUR and ip abc give RECUR_abc. GetIPValue later splits this at the first
                    // underscore, and an empty or null schedule stores ip unchanged.
                    managementObject[IPADDRESS] = (string.IsNullOrEmpty(schedule) ? ip : string.Format("{0}_{1}", schedule, ip));
                    managementObject.Put();
                }
                return true;
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, logPrefix, ex);
                return false;
            }
        }

        /// <summary>
        /// Fetches the Data from the management point
        /// </summary>
        public List<BackUpShareManagement> fetch(string ip, string shareName, string launchContext, string backupFileLocation, out string schedule)
        {
            string wmiquery = null;
            schedule = string.Empty;
            string prefix = string.Empty;
            List<BackUpShareManagement> sharemgmt = null;
            // Any schedule prefix is stripped from the caller's ip here, so that it compares
            // against the address part of each stored Ip value.
            ip = GetIPValue(ip, out prefix);

            // Without a share name, the query selects by launch context and backup file location;
            // otherwise it selects by share name and launch context. The ip is never part of the
            // WHERE clause and is filtered row by row below.
            if (string.IsNullOrEmpty(shareName))
            {
                wmiquery = string.Format(
                    "Select * from SMS_Torritix_ImportExportServerProfile_BackupFile_Information WHERE LaunchContext= '{0}' AND BackupFileLocation ='{1}'",
                    EscapeWql(launchContext), EscapeWql(backupFileLocation));
            }
            else
            {
                wmiquery = string.Format(
                    "Select * from SMS_Torritix_ImportExportServerProfile_BackupFile_Information WHERE ShareName= '{0}' AND LaunchContext ='{1}'",
                    EscapeWql(shareName), EscapeWql(launchContext));
            }
            try
            {
                ManagementObjectCollection instanceCol = this._dlciConnection.GetInstances(wmiquery);
                if (instanceCol != null)
                {
                    sharemgmt = new List<BackUpShareManagement>();
                    
                    // Each returned row is split into its schedule prefix and its address. Only
                    // rows whose address equals the requested one, ignoring case, become results,
                    // so a query where no address matches yields an empty list rather than null.
                    foreach (ManagementObject manobj in instanceCol)
                    {
                        string rowSchedule;
                        string ipValue = GetIPValue(manobj[IPADDRESS].ToString(), out rowSchedule);
                        if (string.Compare(ipValue, ip, true) == 0)
                        {
                            // The out schedule receives the prefix of the last matching row. It
                            // stays empty when no row matches or when the matching row had no
                            // prefix.
                            schedule = rowSchedule;
                            // Each result opens its own connector to siteServerName, so that
                            // static value must hold a usable host name.
                            BackUpShareManagement managementobj = new BackUpShareManagement(siteServerName);
                            managementobj.ResourceID = manobj[RESOURCEID].ToString();
                            managementobj.IP = ipValue;
                            managementobj.SHARE = manobj[SHARENAME].ToString();
                            managementobj.CTX = manobj[LAUNCHCONTEXT].ToString();
                            // This parse works on values written by persist, which stores the
                            // ResourceID as an Int32. A row holding a non-integer value would
                            // throw here and end in the catch, which returns null for the whole
                            // fetch.
                            managementobj.KEY = Int32.Parse(manobj[RESOURCEID].ToString());
                            managementobj.FILELOCATION = manobj[BACKUPFILELOCATION].ToString();
                            managementobj.FILEPREFIX = manobj[BACKUPFILEPREFIX].ToString();
                            sharemgmt.Add(managementobj);
                        }
                    }
                }
                else
                {
                    // A null collection and any exception both produce null, which callers can
                    // tell apart from the empty list that means no address matched.
                    schedule = string.Empty;
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "Failed to retrieve value");
                    sharemgmt = null;
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, ex.Message, ex);
                sharemgmt = null;
            }
            return sharemgmt;
        }

        /// <summary>
        /// The value is split at the first underscore. ONETIME_abc gives prefix ONETIME and returns
        /// abc, x_y_z gives prefix x and returns y_z, abc returns abc with an empty prefix, and
        /// null or empty input returns an empty string.
        /// </summary>
        public static string GetIPValue(string ip, out string prefix)
        {
            prefix = string.Empty;
            string ipValue = string.Empty;
            if (!string.IsNullOrEmpty(ip))
            {
                int idx = ip.IndexOf('_');
                if (idx >= 0)
                {
                    ipValue = ip.Substring(idx + 1);
                    prefix = ip.Substring(0, idx);
                }
                else
                {
                    ipValue = ip;
                }
            }
            else
            {
                ipValue = string.Empty;
            }

            return ipValue;
            
        }

        /// <summary>
        /// Deletes the matching instances of the class SMS_Torritix_ImportExportServerProfile_BackupFile_Information
        /// </summary>
        public bool delete(string ip, string shareName, string launchContext)
        {
            try
            {
                // Ip is compared with the stored value exactly as it was written. For a scheduled
                // record the caller must therefore pass the prefixed form, such as RECUR_abc, not
                // the bare address that fetch returns.
                string wmiquery = string.Format(
                    "Select * from SMS_Torritix_ImportExportServerProfile_BackupFile_Information WHERE Ip = '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}'",
                    EscapeWql(ip), EscapeWql(shareName), EscapeWql(launchContext));
                ManagementObjectCollection instanceCol = this._dlciConnection.GetInstances(wmiquery);
                // Every matching instance is removed, and true is returned even when nothing
                // matched. False comes only from a null collection or a ManagementException, and
                // other exception types are not caught here.
                if (instanceCol != null)
                {
                    foreach (ManagementObject manobj in instanceCol)
                    {
                        manobj.Delete();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (ManagementException exec)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, exec.Message, exec);
                return false;
            }
        }

        /// <summary>
        /// This works like the three-argument delete, with the backup file prefix added as a fourth
        /// exact-match filter.
        /// </summary>
        public bool delete(string ip, string shareName, string launchContext, string filePrefix)
        {            
            try
            {
                string wmiquery = string.Format(
                    "Select * from SMS_Torritix_ImportExportServerProfile_BackupFile_Information WHERE Ip = '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}' AND BackupFilePrefix='{3}'",
                    EscapeWql(ip), EscapeWql(shareName), EscapeWql(launchContext), EscapeWql(filePrefix));
                ManagementObjectCollection instanceCol = this._dlciConnection.GetInstances(wmiquery);
                if (instanceCol != null)
                {
                    foreach (ManagementObject manobj in instanceCol)
                    {
                        manobj.Delete();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (ManagementException exec)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, exec.Message, exec);
                return false;
            }

        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again: O'x becomes O\'x and a\b becomes a\\b. Null stays
            // null, and string.Format renders it as an empty string.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public delegate int helper();


    }//end of class
}//end of namespace

namespace sccmutilities
{
    using DLC.ConfigUtility.Common;
    using Microsoft.ConfigurationManagement.ManagementProvider;
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Reflection;
    using System.Security.Cryptography;


    /// <summary>
    /// Records of a network share used for firmware downloads, kept as instances of a custom
    /// management class and keyed by launch context.
    /// </summary>
    public class FTPDownloadShareInformation : ShareInformation
    {
        #region Constructors
        public FTPDownloadShareInformation()
        {
        }
        public FTPDownloadShareInformation(Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager connection) : base(connection)
        {
        }
        #endregion Constructors

        #region ImportExportShareInformation Properties
        public string Path
        {
            get { return new string(System.IO.Path.DirectorySeparatorChar, 2) + IP + new string(System.IO.Path.DirectorySeparatorChar, 1) + SHARE; }
        }
        #endregion ImportExportShareInformation Properties


        #region Public methods

        /// <summary>
        /// API to persist Share Information
        /// </summary>
        /// <param name="ip">share IP address</param>
        /// <param name="shareName">share name</param>
        /// <param name="launchContext">launch context</param>
        /// <param name="user">user name</param>
        /// <returns>true/false</returns>
        public bool persist(string ip, string shareName, string launchContext, string user)
        {
            try
            {
                //Create instance
                ManagementObject wmiInstance = _dlciConnection.CreateInstance("SMS_Torritix_DLCI_FTPDownload_Share_Information");
                if (wmiInstance != null)
                {
                    byte[] key = new byte[4];
                    using (var givenstring = RandomNumberGenerator.Create())
                    {
                        givenstring.GetBytes(key);
                    }

                    // RESOURCEID is a random number, not derived from ip, share or user, so the same
                    // share can be stored twice under different keys.
                    wmiInstance[RESOURCEID] = BitConverter.ToInt32(key, 0);
                    wmiInstance[IPADDRESS] = ip;
                    wmiInstance[SHARENAME] = shareName;
                    wmiInstance[USERNAME] = user;
                    wmiInstance[LAUNCHCONTEXT] = launchContext;
                    // Nothing reaches the store until Put succeeds; an exception here is logged
                    // and turns into false.
                    wmiInstance.Put();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // logPrefix is only set on this failure path, so fetch and delete log with
                // whatever value it last held.
                logPrefix = string.Format("{0} - {1}(): ", MethodBase.GetCurrentMethod().DeclaringType, MethodBase.GetCurrentMethod().Name);
                DLCUtilLogger.Instance.WriteServerError(logPrefix, e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// API to fetch Share Information
        /// </summary>
        /// <param name="launchContext">launch context</param>
        /// <returns>List of FTPDownloadShareInformation</returns>
        public List<FTPDownloadShareInformation> fetch(string launchContext)
        {
            string processCategoryId = null;
            //define the WQL query
            var query = string.Format("Select * from SMS_Torritix_DLCI_FTPDownload_Share_Information WHERE LaunchContext ='{0}'", EscapeWql(launchContext));

            try
            {
                //execute the query
                ManagementObjectCollection collection = _dlciConnection.GetInstances(query);

                if (collection != null)
                {
                    List<FTPDownloadShareInformation> shareList = new List<FTPDownloadShareInformation>();

                    //run through matches
                    foreach (ManagementObject result in collection)
                    {
                        // Each result gets a new object bound to the same connection, so the
                        // returned records can call persist or delete themselves.
                        var shareInfo = new FTPDownloadShareInformation(_connection);
                        shareInfo.IP = result[IPADDRESS].ToString();
                        shareInfo.SHARE = result[SHARENAME].ToString();
                        shareInfo.USER = result[USERNAME].ToString();
                        shareInfo.CTX = result[LAUNCHCONTEXT].ToString();
                        // RESOURCEID is written as a signed number, so it is read as a number
                        // and kept as its unsigned bits; a stored value that is not numeric
                        // throws, and the whole fetch then returns null rather than a partial list.
                        shareInfo.KEY = unchecked((uint)long.Parse(result[RESOURCEID].ToString()));
                        shareList.Add(shareInfo);
                    }
                    return shareList;
                }
                else
                {
                    // processCategoryId is never assigned, so this message always ends with an
                    // empty value.
                    DLCUtilLogger.Instance.WriteServerDebug(string.Empty, "Failed to retrieve value:" + processCategoryId);
                    // Null means the query could not run; an empty list means it ran but nothing
                    // matched.
                    return null;
                }
            }
            catch (Exception e)
            {
                DLCUtilLogger.Instance.WriteServerError(logPrefix, e.Message, e);
                return null;
            }
        }

        /// <summary>
        /// API to delete Share Information
        /// </summary>
        /// <param name="ip">share IP address</param>
        /// <param name="shareName">share name</param>
        /// <param name="launchContext">launch context</param>
        /// <returns>true/false</returns>
        public bool delete(string ip, string shareName, string launchContext)
        {
            string query;
            try
            {
                // A record must match IP, share name and launch context all at once; an empty
                // match still returns true.
                query = string.Format("Select * from SMS_Torritix_DLCI_FTPDownload_Share_Information WHERE Ip= '{0}' AND ShareName= '{1}' AND LaunchContext ='{2}'", EscapeWql(ip), EscapeWql(shareName), EscapeWql(launchContext));
                ManagementObjectCollection collection = _dlciConnection.GetInstances(query);
                if (collection != null)
                {
                    foreach (ManagementObject result in collection)
                    {
                        result.Delete();
                    }
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (ManagementException e)
            {
                DLCUtilLogger.Instance.WriteServerError(logPrefix, e.Message, e);
                return false;
            }
        }

        #endregion Public methods

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped; doing it the other way round
            // would double the backslash just added for each quote. A null value stays null.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}

/*
 * Backs up and restores the records of five custom classes, and exports system and iDRAC records,
 * through one ConfigMgr connection opened by the constructor. To back up,
 * GetAllInstancesOfTheClass runs "Select * from" the type's own name and copies each result into a
 * new object of that type by matching public property names. The filled arrays are then serialized
 * into one file. To restore, the file is deserialized and CreateInstancesOfClass writes each
 * object back as a new instance, property by property. Both helpers log their message and throw
 * InvalidOperationException on failure.
 */
namespace sccmutilities
{
    using DLC.ConfigUtility.Common;
    using DLC.ConfigUtility.Types;
    using Microsoft.ConfigurationManagement.ManagementProvider;
    using System;
    using System.Collections;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    public class WMIDataManagement
    {
        #region Private Fields

        /// <summary>
        /// Set once by a constructor and shared by both helpers, which check it for null before any
        /// query or write.
        /// </summary>
        private readonly Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlConnectionManager _connection;
        /// <summary>
        /// Stays empty when the default constructor is used; only the credentialed constructor sets
        /// it.
        /// </summary>
        private string _siteServerName = string.Empty;
        /// <summary>
        /// Read from the open connection, so it reflects whichever site the connection reached.
        /// </summary>
        private string SiteCode;
        #endregion
        #region Constructor

        /// <summary>
        /// Default constructur to use current process login account
        /// </summary>
        public WMIDataManagement()
        {
            string errorMessage = string.Empty;
            // An empty host and user with a null password connect under the calling process's
            // account.
            _connection = SCCMProxy.Connect(string.Empty, string.Empty, null, out errorMessage);
            SiteCode = SCCMProxy.getSmsSiteCode(_connection);
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Connected Site code is ", new[] { SiteCode });
        }

        /// <summary>
        /// Constructor to connect to site using specified credentials
        /// </summary>
        /// <param name="sccmHostName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public WMIDataManagement(string sccmHostName, string userName, SecureString password)
        {
            string errorMessage = string.Empty;
            _siteServerName = sccmHostName;
            // The password stays a SecureString and is handed straight to the proxy.
            _connection = SCCMProxy.Connect(sccmHostName, userName, password, out errorMessage);
            SiteCode = SCCMProxy.getSmsSiteCode(_connection);
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, "Connected Site code is ", new[] { SiteCode });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Five queries run one after another; if any one throws, the method stops before
        /// serializing and no file is written.
        /// </summary>
        public void BackupWMIData(String filePath)
        {
            WMIClassInformation wmiClassObject = new WMIClassInformation();
            // ToArray with the element type turns the untyped ArrayList into a typed array. The
            // cast holds because CreateInstance built each element from this same type name.
            wmiClassObject.FTPShareInfoObjects = (SMS_Torritix_DLCI_FTPDownload_Share_Information[])GetAllInstancesOfTheClass(new SMS_Torritix_DLCI_FTPDownload_Share_Information()).ToArray(typeof(SMS_Torritix_DLCI_FTPDownload_Share_Information));
            wmiClassObject.ImportExportShareInfoObjects = (SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information[])GetAllInstancesOfTheClass(new SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information()).ToArray(typeof(SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information));
            wmiClassObject.LCLogShareInfoObjects = (SMS_Torritix_DLCI_LCLogs_Share_Information[])GetAllInstancesOfTheClass(new SMS_Torritix_DLCI_LCLogs_Share_Information()).ToArray(typeof(SMS_Torritix_DLCI_LCLogs_Share_Information));
            wmiClassObject.ImportExportBackupFileInfoObjects = (SMS_Torritix_ImportExportServerProfile_BackupFile_Information[])GetAllInstancesOfTheClass(new SMS_Torritix_ImportExportServerProfile_BackupFile_Information()).ToArray(typeof(SMS_Torritix_ImportExportServerProfile_BackupFile_Information));
            wmiClassObject.TaskInfoObjects = (SMS_Torritix_Tasks_Information[])GetAllInstancesOfTheClass(new SMS_Torritix_Tasks_Information()).ToArray(typeof(SMS_Torritix_Tasks_Information));

            // All five arrays go into one file, so a restore reads them back together.
            DLC.ConfigUtility.Types.ConfigurationProfileSerializer.Serialize(string.Empty, filePath, wmiClassObject);
        }

        /// <summary>
        /// Restore adds new instances and removes none, so existing instances on the site are left
        /// in place.
        /// </summary>
        public void RestoreWMIData(String filePath)
        {
            WMIClassInformation wmiClassInfo = DLC.ConfigUtility.Types.ConfigurationProfileSerializer.DeSerialize<WMIClassInformation>(string.Empty, filePath);
            // A null deserialization result restores nothing and raises no error.
            if (wmiClassInfo != null)
            {
                // Classes are written back in the order they were backed up. A null array from the
                // file is skipped, and the first failing class stops the rest.
                CreateInstancesOfClass(wmiClassInfo.FTPShareInfoObjects);
                CreateInstancesOfClass(wmiClassInfo.ImportExportShareInfoObjects);
                CreateInstancesOfClass(wmiClassInfo.LCLogShareInfoObjects);
                CreateInstancesOfClass(wmiClassInfo.ImportExportBackupFileInfoObjects);
                CreateInstancesOfClass(wmiClassInfo.TaskInfoObjects);
            }
        }
        /// <summary>
        /// Unlike BackupWMIData, this catches a query or serialization failure, logs it and returns
        /// false instead of throwing.
        /// </summary>
        public bool ExportSystemsInformationFromWMI(string filePath)
        {
            bool status = false;
            try
            {
                SystemsInformation systemsInformationObject = new SystemsInformation();
                systemsInformationObject.SystemRecords = (SMS_R_System[])GetAllInstancesOfTheClass(new SMS_R_System()).ToArray(typeof(SMS_R_System));
                systemsInformationObject.iDRACRecords = (SMS_R_iDRAC[])GetAllInstancesOfTheClass(new SMS_R_iDRAC()).ToArray(typeof(SMS_R_iDRAC));
                ConfigurationProfileSerializer.Serialize(string.Empty, filePath, systemsInformationObject);
                status = true;
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(string.Empty, "Exception in method", ex);
            }
            return status;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Method to fetch all the instances of the given class
        /// </summary>
        /// <param name="wmiClass"></param>
        /// <returns></returns>
        public ArrayList GetAllInstancesOfTheClass<T>(T wmiClass)
        {
            // The argument is used only for its runtime type: its class name becomes the WMI class
            // queried, and its public properties become the fields copied.
            String errorMessage = string.Empty;
            ArrayList arrayList = new ArrayList();
            try
            {
                if (_connection != null)
                {
                    // GetType gives the runtime type, so an instance of a derived type would be
                    // queried under the derived class's name.
                    Type wmiClassObject = wmiClass.GetType();
                    string wmiClassName = wmiClassObject.Name;
                    PropertyInfo[] properties = wmiClassObject.GetProperties();
                    if (!string.IsNullOrEmpty(wmiClassName))
                    {
                        String requestForClassInstances = string.Format("Select * from {0}", wmiClassName);
                        // Every instance of the class is returned, with no filter.
                        IResultObject queryResults = _connection.QueryProcessor.ExecuteQuery(requestForClassInstances);
                        foreach (IResultObject result in queryResults)
                        {
                            // Loads the instance's full property set before any property is read
                            // from it.
                            result.Get();

                            // A fresh object of the matching type receives the copied values for
                            // this result.
                            Object wmiObject = CreateInstance(wmiClassObject);

                            foreach (PropertyInfo pi in properties)
                            {
                                if (pi.GetType() == new string[] { string.Empty }.GetType())
                                {
                                    pi.SetValue(wmiObject, (result[pi.Name].ObjectArrayValue), null);
                                }

                                // Each public property must have a WMI property of the same name
                                // and a compatible value. Otherwise the exception ends the whole
                                // query, and the list is cleared.
                                pi.SetValue(wmiObject, result[pi.Name].ObjectValue, null);
                            }
                            
                            arrayList.Add(wmiObject);
                        }
                    }
                    else
                    {
                        errorMessage = "Unable to determine WMI class name";
                        // Clearing here and in the branches below means a failed call never
                        // returns a partial list.
                        arrayList.Clear();
                    }
                }
                else
                {
                    errorMessage = "Unable to connect to the ConfigMgr. Connection is null";
                    arrayList.Clear();
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                arrayList.Clear();
            }

            // Logged on every call; errorMessage stays empty on success. A failure is thrown to
            // the caller, so no backup or export is written without the records.
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, errorMessage);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }
            return arrayList;
        }

        /// <summary>
        /// Maps a class name to a new empty object of that type. The seven names cover every type
        /// that backup and export pass in.
        /// </summary>
        private Object CreateInstance(Type classType)
        {
            switch (classType.Name)
            {
                case "SMS_Torritix_DLCI_FTPDownload_Share_Information":
                    return new SMS_Torritix_DLCI_FTPDownload_Share_Information();

                case "SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information":
                    return new SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information();

                case "SMS_Torritix_DLCI_LCLogs_Share_Information":
                    return new SMS_Torritix_DLCI_LCLogs_Share_Information();

                case "SMS_Torritix_ImportExportServerProfile_BackupFile_Information":
                    return new SMS_Torritix_ImportExportServerProfile_BackupFile_Information();

                case "SMS_Torritix_Tasks_Information":
                    return new SMS_Torritix_Tasks_Information();

                case "SMS_R_iDRAC":
                    return new SMS_R_iDRAC();

                case "SMS_R_System":
                    return new SMS_R_System();

                default:
                    return new Object();
            }
        }
        
        /// <summary>
        /// Method to create the instance of the class and apply the properties on it
        /// </summary>
        /// <param name="wmiObjects"></param>
        public void CreateInstancesOfClass<T>(T[] wmiObjects)
        {
            String errorMessage = string.Empty;
            try
            {
                // A missing array, such as a class absent from the backup file, returns at once
                // without logging or throwing.
                if (wmiObjects == null)
                {
                    return;
                }
                if (_connection != null)
                {
                    // The class name and properties are taken from each object's own runtime type,
                    // so one array could mix classes.
                    foreach (T wmiObject in wmiObjects)
                    {
                        Type wmiClassObject = wmiObject.GetType();
                        string wmiClassName = wmiClassObject.Name;
                        PropertyInfo[] properties = wmiClassObject.GetProperties();

                        if (!string.IsNullOrEmpty(wmiClassName))
                        {
                            // A null result from CreateInstance skips that object without
                            // recording an error.
                            IResultObject wmiInstanceObject = _connection.CreateInstance(wmiClassName);

                            if (wmiInstanceObject != null)
                            {
                                foreach (PropertyInfo pi in properties)
                                { 
                                    // Every public property is copied by name, so the WMI class
                                    // must define each one.
                                    wmiInstanceObject[(pi.Name)].ObjectValue = pi.GetValue(wmiObject, null);
                                }
                                // Each object is committed as soon as it is filled, so objects
                                // written before a later failure stay on the site.
                                wmiInstanceObject.Put();
                            }
                        }
                        else
                        {
                            // The error is recorded, but the loop goes on with the remaining
                            // objects.
                            errorMessage = "Unable to determine WMI class name";
                        }
                    }
                }
                else
                {
                    errorMessage = "Unable to connect to the ConfigMgr. Connection is null";
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so the objects after the failing one are not
                // written.
                errorMessage = ex.Message;
            }
            // The message is logged even on success, when it is empty.
            DLCUtilLogger.Instance.WriteServerInfo(string.Empty, errorMessage);
            // A failure is thrown to the caller, so a partial restore is not taken for a whole one.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }
        }

        #endregion
    }
}

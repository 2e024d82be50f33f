/*
 * Records, queries and removes task status rows in a WMI class whose HostName property holds a
 * task's unique name, along with its status text and task type. Only the static factory
 * GetDLCIWorkFlowManagement runs the private constructor, which picks the site from the registry
 * install type and creates the WMI connector. The public constructors set only the connection
 * manager, so the create, query and delete methods need an instance that came from the factory.
 * Query results are returned as new instances built from the same connection manager, and they
 * serve only as carriers of HostName, Status and TaskType.
 */
using System;
using System.Collections.Generic;
using System.Management;
using sccmutilities.Properties;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using DLC.ConfigUtility.Types;
using DLC.ConfigUtility.Common;
using utils;

namespace sccmutilities
{
    /// <summary>
    /// This class has the methods needed to record and query the status of tasks.
    /// </summary>
    public class DLCIWorkFlowManagement
    {

        #region Constant strings

        /// <summary>
        /// These are the WMI class name and property names, and they must match the class
        /// definition that the connector works with.
        /// </summary>
        private const string SMS_Torritix_Tasks_Information = "SMS_Torritix_Tasks_Information";
        private const string HOSTNAME = "HostName";
        private const string STATUS = "Status";
        private const string TASKTYPE = "TaskType";

        #endregion Constant strings

        #region Private vars

        private string _hostName;
        private string _siteCode;
        private string _siteServerName { get; set; }
        private string _status;
        private string _taskType;
        private WqlConnectionManager _connection;
        /// <summary>
        /// This is set only by the private constructor, and only for STANDALONE or CAS installs.
        /// Every public method reads or writes through it.
        /// </summary>
        private DLCIWMIConnector _dlciWMIConnector = null;

        #endregion Private vars

        #region Public vars

        public string HostName
        {
            get { return _hostName; }
            set { _hostName = value; }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public string TaskType
        {
            get { return _taskType; }
            set { _taskType = value; }
        }

        #endregion Public vars

        #region Constructors

        public DLCIWorkFlowManagement()
        {
            string connectionString = string.Empty;
            _connection = SCCMProxy.Connect(string.Empty, string.Empty, null, out connectionString);
        }

        private DLCIWorkFlowManagement(string siteServerName)
        {
            string connectionString = string.Empty;
            this._siteServerName = siteServerName;
            // A standalone install connects locally using empty host names. A CAS install connects
            // both the connection manager and the WMI connector to the given site server.
            SmsInstallType retVal = RegistryRef.getRegistryRef(false).SmsSetupType;
            if (retVal == SmsInstallType.STANDALONE)
            {
                _connection = SCCMProxy.Connect(string.Empty, string.Empty, null, out connectionString);
                _dlciWMIConnector = new DLCIWMIConnector(string.Empty);
            }
            if (retVal == SmsInstallType.CAS)
            {
                _connection = SCCMProxy.Connect(_siteServerName, string.Empty, null, out connectionString);
                _dlciWMIConnector = new DLCIWMIConnector(this._siteServerName);

            }
            // The site code is read from whichever connection was opened above.
            this._siteCode = SCCMProxy.getSmsSiteCode(this._connection);
        }

        public DLCIWorkFlowManagement(WqlConnectionManager connection)
        {
            // This stores the given manager without opening a WMI connector.
            // GetTaskStatusObjectByHostName uses it to build result objects that only hold data.
            _connection = connection;
        }

        #endregion Constructors

        #region Public methods




        /// <summary>
        /// Creates the Object which Records the Status.
        /// </summary>
        public bool CreateTaskStatusObject(string status, RETask task)
        {
            try
            {
                ManagementObject managementObject = _dlciWMIConnector.CreateInstance(
                SMS_Torritix_Tasks_Information);
                if (managementObject != null)
                {
                    // HostName receives the task's unique name rather than its host name, and the
                    // query and delete methods match against that stored value. TaskType stores
                    // the text of task.ToString.
                    managementObject[HOSTNAME] = task.TaskUniqueName;
                    managementObject[STATUS] = status;
                    managementObject[TASKTYPE] = task.ToString();
                    managementObject.Put();
                }
                // Returns false when CreateInstance returned null and nothing was stored.
                return managementObject != null;
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(task.HostName, "Exception while Creating the status", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the Instance of the WMI obj from the given HOstname
        /// </summary>
        /// <param name="key">Contains the value for the Predicate</param>
        public List<DLCIWorkFlowManagement> GetTaskStatusObjectByHostName(string key)
        {
            List<DLCIWorkFlowManagement> wfmlist = new List<DLCIWorkFlowManagement>();
            // This is a prefix match: key abc matches stored names abc and abc1. The result is an
            // empty list when the query returns no rows, and null when the collection is null or
            // any exception occurs.
            string wmiquery = string.Format(
                "Select * from SMS_Torritix_Tasks_Information WHERE HostName Like '{0}%'", EscapeWql(key));
            try
            {
                ManagementObjectCollection instanceCol = _dlciWMIConnector.GetInstances(wmiquery);
                if (instanceCol != null)
                {
                    foreach (ManagementObject manobj in instanceCol)
                    {
                        DLCIWorkFlowManagement dlciWorkflowmgmt = null;
                        dlciWorkflowmgmt = new DLCIWorkFlowManagement(this._connection);

                        dlciWorkflowmgmt.HostName = manobj[HOSTNAME].ToString();
                        dlciWorkflowmgmt.Status = manobj[STATUS].ToString();
                        dlciWorkflowmgmt.TaskType = manobj[TASKTYPE].ToString();
                        wfmlist.Add(dlciWorkflowmgmt);
                    }
                    return wfmlist;
                }
                else
                {
                    DLCUtilLogger.Instance.WriteServerError(key, "There is no instance of tasks for " + key + " system");
                    return null;
                }
            }
            catch (Exception ex)
            {
                DLCUtilLogger.Instance.WriteServerError(key, "Exception while fetching the Tasks information", ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes the task status object
        /// </summary>
        /// <param name="key">Value for the Predicate</param>
        public bool DeleteTaskStatusObject(string key)
        {
            try
            {
                // This is an exact match on the stored name. The method returns true whether or
                // not any row matched, and also when the collection is null; it returns false only
                // on a ManagementException, and other exceptions propagate.
                string wmiquery = string.Format(
                    "Select * from SMS_Torritix_Tasks_Information WHERE HostName = '{0}'",
                    EscapeWql(key));
                ManagementObjectCollection instanceCol = _dlciWMIConnector.GetInstances(wmiquery);
                if (instanceCol != null)
                {
                    foreach (ManagementObject manobj in instanceCol)
                    {
                        manobj.Delete();
                    }
                }

            }
            catch (ManagementException exception)
            {
                DLCUtilLogger.Instance.WriteServerError(key, "Exception while deleting the Taskstatus object", exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get various instances of the DLCIWorkflowmanagement.
        /// </summary>
        /// <param name="siteServerName">Site sserver name of CAS system.</param>
        public static DLCIWorkFlowManagement GetDLCIWorkFlowManagement(string siteServerName)
        {
            // This factory is the only way callers reach the private constructor, which sets up
            // the WMI connector that the other methods use.
            return new DLCIWorkFlowManagement(siteServerName);
        }

        private static string EscapeWql(string value)
        {
            // The escaping matches BackUpShareManagement: backslashes are doubled first, then each
            // single quote gets a backslash in front of it.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }


        #endregion Public methods
    }
}

using System;
using System.Management;
using DLC.ConfigUtility.Common;

namespace utils
{
    /// <summary>
    /// WMI access to a site server's site namespace, root\sms\site_&lt;site code&gt;. The site code
    /// comes from the server's SMS_ProviderLocation; a null or empty server name is this machine.
    /// </summary>
    public class DLCIWMIConnector
    {
        private readonly string _siteServerName;
        private string _sitePath;

        public DLCIWMIConnector(string siteServerName)
        {
            _siteServerName = string.IsNullOrEmpty(siteServerName) ? "localhost" : siteServerName;
        }

        /// <summary>
        /// A connector that has connected.
        /// </summary>
        public static DLCIWMIConnector GetDLCIWMIConnector(string siteServerName)
        {
            var connector = new DLCIWMIConnector(siteServerName);
            connector.Connect();
            return connector;
        }

        /// <summary>
        /// Finds the site namespace. A failure is only logged; the connector then tries again on
        /// its next use.
        /// </summary>
        public void Connect()
        {
            try
            {
                string siteCode = string.Empty;
                var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\" + _siteServerName + @"\root\sms"),
                    new ObjectQuery("SELECT * FROM SMS_ProviderLocation"));
                foreach (ManagementObject location in searcher.Get())
                {
                    siteCode = Convert.ToString(location["SiteCode"]);
                    if (true.Equals(location["ProviderForLocalSite"]))
                    {
                        break;
                    }
                }
                if (string.IsNullOrEmpty(siteCode))
                {
                    DLCUtilLogger.Instance.WriteServerError(_siteServerName, "DLCIWMIConnector::Connect() - No SMS provider found");
                    return;
                }
                _sitePath = @"\\" + _siteServerName + @"\root\sms\site_" + siteCode;
            }
            catch (ManagementException e)
            {
                DLCUtilLogger.Instance.WriteServerError(_siteServerName, "DLCIWMIConnector::Connect() - ", e);
            }
        }

        /// <summary>
        /// A new, unsaved instance of the class; null when the site cannot be reached.
        /// </summary>
        public ManagementObject CreateInstance(string className)
        {
            return IsConnected() ? new ManagementClass(_sitePath + ":" + className).CreateInstance() : null;
        }

        /// <summary>
        /// The instances a WQL query selects; null when the site cannot be reached.
        /// </summary>
        public ManagementObjectCollection GetInstances(string wqlQuery)
        {
            return IsConnected() ? new ManagementObjectSearcher(new ManagementScope(_sitePath), new ObjectQuery(wqlQuery)).Get() : null;
        }

        public void Dispose()
        {
            _sitePath = null;
        }

        private bool IsConnected()
        {
            if (_sitePath == null)
            {
                Connect();
            }
            return _sitePath != null;
        }
    }
}

/*
 * Plain property bags that mirror WMI records so they can be filled from query results and saved
 * as a group. WMIClassInformation bundles one array per product record class for a backup, and
 * SystemsInformation bundles the server and iDRAC inventory arrays for an export. None of these
 * types has logic: all reading, writing and conversion happen in the code that copies values into
 * them.
 */
namespace DLC.ConfigUtility.Types
{
    // Copies of WMI records. Each class is named as its WMI class and each public property as its
    // WMI property, because WMIDataManagement copies them by reflection, by name.

    public class SMS_Torritix_DLCI_FTPDownload_Share_Information
    {
        /// <summary>
        /// The three share classes have the same five properties but stay separate types, because
        /// each must carry its own WMI class name for the name-based copy.
        /// </summary>
        public int ResourceID { get; set; }
        public string Ip { get; set; }
        public string ShareName { get; set; }
        public string UserName { get; set; }
        public string LaunchContext { get; set; }
    }

    public class SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information
    {
        public int ResourceID { get; set; }
        public string Ip { get; set; }
        public string ShareName { get; set; }
        public string UserName { get; set; }
        public string LaunchContext { get; set; }
    }

    public class SMS_Torritix_DLCI_LCLogs_Share_Information
    {
        public int ResourceID { get; set; }
        public string Ip { get; set; }
        public string ShareName { get; set; }
        public string UserName { get; set; }
        public string LaunchContext { get; set; }
    }

    public class SMS_Torritix_ImportExportServerProfile_BackupFile_Information
    {
        /// <summary>
        /// Unlike the share classes, this record has no UserName and adds BackupFileLocation and
        /// BackupFilePrefix.
        /// </summary>
        public int ResourceID { get; set; }
        public string Ip { get; set; }
        public string ShareName { get; set; }
        public string LaunchContext { get; set; }
        public string BackupFileLocation { get; set; }
        public string BackupFilePrefix { get; set; }
    }

    public class SMS_Torritix_Tasks_Information
    {
        /// <summary>
        /// Task records have no ResourceID; HostName is the only property here that names a server.
        /// </summary>
        public string HostName { get; set; }
        public string Status { get; set; }
        public string TaskType { get; set; }
    }

    public class SMS_R_System
    {
        /// <summary>
        /// Spelled ResourceId here and in SMS_R_iDRAC, unlike ResourceID in the classes above; each
        /// spelling must match the WMI property it is copied from.
        /// </summary>
        public int ResourceId { get; set; }
        public string NetbiosName { get; set; }
        public string SMBIOSGUID { get; set; }
        /// <summary>
        /// A multi-valued WMI property, so it is held as an array rather than a single string.
        /// </summary>
        public string[] MACAddresses { get; set; }
        public string SMSUniqueIdentifier { get; set; }
        public int Client { get; set; }
    }

    public class SMS_R_iDRAC
    {
        public string[] AgentName { get; set; }
        public string[] AgentSite { get; set; }
        public string[] AgentTime { get; set; }
        public string ComputerName { get; set; }
        public string CreationDate { get; set; }
        public string Description { get; set; }
        public string DriverPackVersion { get; set; }
        public string[] DriversAvailableFor { get; set; }
        public string IPAddresses { get; set; }
        public string IPSubnets { get; set; }
        public string Licensed { get; set; }
        public string[] MACAddresses { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string NetbiosName { get; set; }
        public string OSName { get; set; }
        public string ProvisioningMethod { get; set; }
        public int ResourceId { get; set; }
        public string[] ResourceNames { get; set; }
        public int ResourceType { get; set; }
        public string SMBIOSGUID { get; set; }
    }

    /// <summary>The product's own records, as BackupWMIData saves them.</summary>
    public class WMIClassInformation
    {
        /// <summary>
        /// Each array holds the instances of one WMI class, so one object carries all five record
        /// types for a backup.
        /// </summary>
        public SMS_Torritix_DLCI_FTPDownload_Share_Information[] FTPShareInfoObjects { get; set; }
        public SMS_Torritix_DLCI_ImportExportServerProfile_Share_Information[] ImportExportShareInfoObjects { get; set; }
        public SMS_Torritix_DLCI_LCLogs_Share_Information[] LCLogShareInfoObjects { get; set; }
        public SMS_Torritix_ImportExportServerProfile_BackupFile_Information[] ImportExportBackupFileInfoObjects { get; set; }
        public SMS_Torritix_Tasks_Information[] TaskInfoObjects { get; set; }
    }

    /// <summary>Server and iDRAC inventory, as ExportSystemsInformationFromWMI saves it.</summary>
    public class SystemsInformation
    {
        /// <summary>
        /// The two inventory classes are kept in separate arrays, and nothing here links a system
        /// record to an iDRAC record.
        /// </summary>
        public SMS_R_System[] SystemRecords { get; set; }
        public SMS_R_iDRAC[] iDRACRecords { get; set; }
    }
}

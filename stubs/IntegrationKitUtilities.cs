// Stand-in for the Configuration Manager integration kit's registry helper: it reads a value of
// the site's own registry key, HKLM\SOFTWARE\Microsoft\SMS\<key>.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Microsoft.ConfigurationManagement.IntegrationDevelopmentKit
{
    public static class IntegrationKitUtilities
    {
        /// <summary>The value as text; empty when the key or the value is absent.</summary>
        public static string GetConfigMgrRegistryStringValue(string keyName, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SMS\" + keyName))
            {
                return key == null ? string.Empty : Convert.ToString(key.GetValue(valueName), CultureInfo.InvariantCulture);
            }
        }
    }
}

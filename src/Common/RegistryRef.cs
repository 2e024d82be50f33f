using System;
using System.Security;
using Microsoft.Win32;

namespace DLC.ConfigUtility.Common
{
    public enum SmsInstallType
    {
        local_stand_alone,
        remote_distributed,
        STANDALONE = local_stand_alone,
        CAS = remote_distributed
    }

    /// <summary>
    /// The product's settings, read from HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\ConfigUtility:
    /// SiteServerHostName, CIUserID, CIPassword, CIDomain and SmsSetupType (a name or number of
    /// SmsInstallType).
    /// </summary>
    public class RegistryRef
    {
        public const string KeyPath = @"SOFTWARE\Torritix\ConfigUtility";

        public object CIDomain { get; private set; }
        public string SiteServerHostName { get; private set; }
        public string CIUserID { get; private set; }
        public SecureString CIPassword { get; private set; }
        public SmsInstallType SmsSetupType { get; private set; }

        /// <summary>
        /// Throws when the settings key is absent.
        /// </summary>
        public static RegistryRef getRegistryRef()
        {
            return getRegistryRef(true);
        }

        /// <summary>
        /// Without the settings key, throws if throwIfAbsent, else gives the defaults: a local
        /// stand-alone site server and no account.
        /// </summary>
        public static RegistryRef getRegistryRef(bool throwIfAbsent)
        {
            var registryRef = new RegistryRef();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                if (key == null)
                {
                    if (throwIfAbsent)
                    {
                        throw new InvalidOperationException(@"The settings key HKLM\" + KeyPath + " is absent");
                    }
                    return registryRef;
                }
                registryRef.SiteServerHostName = key.GetValue("SiteServerHostName") as string;
                registryRef.CIUserID = key.GetValue("CIUserID") as string;
                registryRef.CIDomain = key.GetValue("CIDomain");
                string password = key.GetValue("CIPassword") as string;
                if (password != null)
                {
                    registryRef.CIPassword = SecureStringHelper.GetSecureString(password.ToCharArray());
                }
                object setupType = key.GetValue("SmsSetupType");
                if (setupType != null)
                {
                    registryRef.SmsSetupType = (SmsInstallType)Enum.Parse(typeof(SmsInstallType), setupType.ToString(), true);
                }
            }
            return registryRef;
        }
    }
}

// Stand-in for the Windows logon helper (LogonUser and impersonation), which cannot run here: it
// records who is impersonated and changes nothing else.
using System.Security;

namespace DLC.ConfigUtility.Common
{
    public class ImpersonationV2
    {
        /// <summary>DOMAIN\user while impersonating, otherwise null.</summary>
        public string ImpersonatedUser { get; private set; }

        public void impersonateUser(string user, string domain, SecureString password)
        {
            ImpersonatedUser = domain + "\\" + user;
        }

        public void impersonateUserUndo()
        {
            ImpersonatedUser = null;
        }
    }
}

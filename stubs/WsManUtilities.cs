// Stand-in for wsmanutilities, the WS-Management client of the servers' iDRAC controllers, which
// cannot be reached here: a table of stand-in controllers by IP address. Each controller has one
// account and answers only to it; it holds the host's and its own MAC addresses, its subnet mask,
// the system view and the driver pack data. Tests and the example add controllers with
// StandInController.Add.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace wsmanutilities
{
    public class AuthInfo
    {
        internal readonly string UserName;
        internal readonly string Password;

        public AuthInfo(string userName, SecureString password, bool skipCAcheck, bool skipCNcheck)
        {
            UserName = userName;
            Password = StandInController.Plain(password);
        }
    }

    public class SystemView
    {
        public string ServiceTag { get; set; }
        public string NodeID { get; set; }
        public string PlatformGUID { get; set; }
        public string Model { get; set; }
    }

    /// <summary>One stand-in controller.</summary>
    public class StandInController
    {
        private static readonly Dictionary<string, StandInController> controllers = new Dictionary<string, StandInController>();

        public string UserName { get; set; }
        public string Password { get; set; }
        public string[] HostMacAddresses { get; set; }
        public string[] IdracMacAddresses { get; set; }
        public string SubnetMask { get; set; }
        public SystemView SystemView { get; set; }
        public string[] DriversAvailableFor { get; set; }
        public string DriverPackVersion { get; set; }
        /// <summary>"OSD3" while the driver pack data is still being prepared.</summary>
        public string OSState { get; set; }

        /// <summary>Adds or replaces the controller at an IP address.</summary>
        public static void Add(string ipAddress, StandInController controller)
        {
            lock (controllers)
            {
                controllers[ipAddress] = controller;
            }
        }

        /// <summary>The controller at the address when the credentials are its account's; else null and an error.</summary>
        internal static StandInController Find(string ipAddress, string userName, string password, out string error)
        {
            lock (controllers)
            {
                StandInController controller;
                if (!controllers.TryGetValue(ipAddress ?? string.Empty, out controller))
                {
                    error = "Unable to connect to " + ipAddress;
                    return null;
                }
                if (controller.UserName != userName || controller.Password != password)
                {
                    error = "Authentication failed for " + userName + " on " + ipAddress;
                    return null;
                }
                error = string.Empty;
                return controller;
            }
        }

        internal static string Plain(SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }

    public class WSManProxy
    {
        private readonly string ipAddress;
        private readonly AuthInfo authInfo;

        public WSManProxy(string ipAddress, AuthInfo authInfo)
        {
            this.ipAddress = ipAddress;
            this.authInfo = authInfo;
            string error;
            initStatus = Controller(out error) != null;
        }

        public bool initStatus { get; private set; }

        internal StandInController Controller(out string error)
        {
            return StandInController.Find(ipAddress, authInfo.UserName, authInfo.Password, out error);
        }

        /// <summary>Changes the controller's account when the current credentials are right.</summary>
        public bool modifyUserCredentials(string currentUser, SecureString currentPassword, string newUser, SecureString newPassword, out string error)
        {
            StandInController controller = StandInController.Find(ipAddress, currentUser, StandInController.Plain(currentPassword), out error);
            if (controller == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(newUser) || newPassword == null)
            {
                error = "No new user name or password given";
                return false;
            }
            controller.UserName = newUser;
            controller.Password = StandInController.Plain(newPassword);
            return true;
        }

        public string[] getHostMacAddresses(out string error)
        {
            StandInController controller = Controller(out error);
            return controller == null ? null : controller.HostMacAddresses;
        }

        public string[] getIdracMacAddresses(out string error)
        {
            StandInController controller = Controller(out error);
            return controller == null ? null : controller.IdracMacAddresses;
        }

        public string getIdracSubnetMask(out string error)
        {
            StandInController controller = Controller(out error);
            return controller == null ? null : controller.SubnetMask;
        }

        public string[] runGetDriverPackInfo(out string driverPackVersion, out string error, out string osState)
        {
            StandInController controller = Controller(out error);
            driverPackVersion = controller == null ? null : controller.DriverPackVersion;
            osState = controller == null ? null : controller.OSState;
            return controller == null ? null : controller.DriversAvailableFor;
        }
    }

    public class WSSystemView
    {
        private readonly WSManProxy session;

        public WSSystemView(string ipAddress, AuthInfo authInfo)
        {
            session = new WSManProxy(ipAddress, authInfo);
        }

        /// <summary>Null when the controller cannot be reached with these credentials.</summary>
        public SystemView GetSystemView()
        {
            string error;
            StandInController controller = session.Controller(out error);
            return controller == null ? null : controller.SystemView;
        }
    }
}

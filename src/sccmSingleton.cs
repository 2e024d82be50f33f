using DLC.ConfigUtility.Common;
using System;

namespace sccmutilities
{
    /// <summary>
    /// Singleton class for Universal Data Access (UDA).
    /// </summary>
    [Obsolete("Singleton no longer needed. Dependency on SMSRESGEN COM removed. Use the smsclictr.automation dll")]
    public sealed class sccmSingleton
    {
        /// <summary>
        /// Instance of sccmSingleton.
        /// </summary>
        private static sccmSingleton instance = null;

        /// <summary>
        /// Private constructor since this a singleton class.
        /// </summary>
        private sccmSingleton()
        {
        }
        /// <summary>
        /// Gets or creates the "Singleton" instance.
        /// </summary>
        public static sccmSingleton Instance
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
            get
            {
                // Locking on every access makes concurrent first calls create only one instance.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        DLCUtilLogger.Instance.Info("Calling sccmSingleton instance");
                        instance = new sccmSingleton();
                    }

                    return instance;
                }
            }
        }
        
        /// <summary>
        /// Lock to ensure thread safety.
        /// </summary>
        private static readonly Object padlock = new Object();
    }
}

// Stand-in for System.Management, the WMI client (Mono's own only throws NotImplementedException).
// It reads and writes the same in-memory repository as the SCCM SDK stand-in (WmiRepository.cs),
// so what one side writes the other reads. Scopes and paths name a server as \\server\namespace;
// without a server they are this machine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        internal readonly string Server;
        internal readonly string NamespacePath;

        /// <summary>A path such as \\server\root\sms.</summary>
        public ManagementScope(string path)
        {
            path = path ?? string.Empty;
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int end = path.IndexOf('\\', 2);
                Server = end < 0 ? path.Substring(2) : path.Substring(2, end - 2);
                NamespacePath = end < 0 ? string.Empty : path.Substring(end + 1);
            }
            else
            {
                Server = ".";
                NamespacePath = path;
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class ManagementBaseObject : IHasData
    {
        internal readonly ManagementScope Scope;
        internal WmiData Stored;
        private readonly WmiData data;

        internal ManagementBaseObject(ManagementScope scope, WmiData data, WmiData stored)
        {
            Scope = scope;
            this.data = data;
            Stored = stored;
        }

        internal WmiData Data
        {
            get { return data; }
        }

        WmiData IHasData.Data
        {
            get { return Data; }
        }

        /// <summary>An unset property reads as null.</summary>
        public object this[string propertyName]
        {
            // A property name the class does not define reads as null here, unlike
            // System.Management, which throws ManagementException; the setter likewise stores any
            // name.
            get
            {
                object value = data[propertyName];
                var embedded = value as WmiData;
                return embedded == null ? value : new ManagementBaseObject(Scope, embedded.Clone(), null);
            }
            set { data.Values[propertyName] = Repository.Unwrap(value); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(ManagementScope scope, WmiData data, WmiData stored) : base(scope, data, stored)
        {
        }

        public void Get()
        {
            if (Stored != null)
            {
                Data.CopyFrom(Call(() => Repository.Load(Scope.Server, Scope.NamespacePath, Stored)));
            }
        }

        /// <summary>
        /// This returns nothing, unlike System.Management, whose Put returns the ManagementPath of
        /// the saved instance.
        /// </summary>
        public void Put()
        {
            Stored = Repository.Save(Scope.Server, Scope.NamespacePath, Stored, Data);
        }

        public void Delete()
        {
            Call(() =>
            {
                Repository.Delete(Scope.Server, Scope.NamespacePath, Stored);
                return Stored;
            });
        }

        internal static T Call<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (WqlException e)
            {
                throw new ManagementException(e.Message);
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>A class path such as \\server\root\sms\site_ABC:SMS_Collection.</summary>
        public ManagementClass(string path) : base(new ManagementScope(path.Split(':')[0]), new WmiData(path.Split(':').Last()), null)
        {
        }

        /// <summary>A new, unsaved instance of the class.</summary>
        public ManagementObject CreateInstance()
        {
            return new ManagementObject(Scope, new WmiData(Data.ClassName), null);
        }
    }

    /// <summary>
    /// This collection is only IEnumerable, unlike System.Management's, which is also ICollection
    /// and IDisposable, so there is no Dispose to call here.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            return ManagementObject.Call(() => new ManagementObjectCollection(
                Repository.Query(scope.Server, scope.NamespacePath, query.QueryString)
                    .Select(row => new ManagementObject(scope, row.Value, row.Key))
                    .ToList()));
        }
    }
}

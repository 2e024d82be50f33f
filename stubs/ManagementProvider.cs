// Stand-in for the Configuration Manager SDK client (Microsoft.ConfigurationManagement.
// ManagementProvider and its WqlQueryEngine) talking to a site server's SMS Provider. It works on
// the in-memory repository of WmiRepository.cs: a server is a site server when its root\sms holds an
// SMS_ProviderLocation instance, and a connection then works in root\sms\site_<SiteCode>. Queries
// are evaluated for real, and the site methods the project calls are carried out on the data.
// Collection membership and the records the site makes from DDR files are not computed here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StandIn;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    /// <summary>A query result (its rows), one object, or one property value of an object.</summary>
    public interface IResultObject : IEnumerable
    {
        IResultObject this[string propertyName] { get; }
        string StringValue { get; set; }
        bool BooleanValue { get; set; }
        int IntegerValue { get; }
        string[] StringArrayValue { get; }
        object[] ObjectArrayValue { get; }
        object ObjectValue { get; set; }
        Dictionary<string, string> PropertyList { get; }
        List<string> PropertyNames { get; }
        IResultObject Properties { get; }
        void Get();
        void Put();
        void Delete();
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams);
        List<IResultObject> GetArrayItems(string propertyName);
    }

    public class SmsException : Exception
    {
        public SmsException(string message) : base(message)
        {
        }
    }

    public class SmsQueryException : SmsException
    {
        public SmsQueryException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class SmsNamedValuesDictionary : Dictionary<string, object>
    {
    }

    public class QueryProcessorBase
    {
        private readonly ConnectionManagerBase connection;

        internal QueryProcessorBase(ConnectionManagerBase connection)
        {
            this.connection = connection;
        }

        public IResultObject ExecuteQuery(string query)
        {
            return connection.Rows(() => Repository.Query(connection.Server, connection.NamespacePath, query));
        }
    }

    public abstract class ConnectionManagerBase
    {
        internal const int NotFound = unchecked((int)0x80041002);
        internal string Server;
        internal string NamespacePath;

        protected ConnectionManagerBase()
        {
            QueryProcessor = new QueryProcessorBase(this);
            NamedValueDictionary = new SmsNamedValuesDictionary();
        }

        public QueryProcessorBase QueryProcessor { get; private set; }

        public SmsNamedValuesDictionary NamedValueDictionary { get; private set; }

        public IResultObject CreateInstance(string className)
        {
            Connected();
            return new ResultObject(this, new WmiData(className), null);
        }

        /// <summary>An object path such as SMS_Collection.CollectionID='ABC00001'.</summary>
        public IResultObject GetInstance(string objectPath)
        {
            IResultObject found = Rows(() => Repository.Select(Server, NamespacePath, Wql.ParsePath(objectPath)))
                .Cast<IResultObject>().FirstOrDefault();
            if (found == null)
            {
                throw new SmsQueryException("Not found: " + objectPath, NotFound);
            }
            return found;
        }

        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> inParams)
        {
            Connected();
            return SiteMethods.Invoke(this, className, methodName, null, inParams);
        }

        public bool IsQueryValid(string query)
        {
            try
            {
                Wql.Parse(query);
                return true;
            }
            catch (WqlException)
            {
                return false;
            }
        }

        internal void Connected()
        {
            if (NamespacePath == null)
            {
                throw new SmsException("The connection is not connected to a site server");
            }
        }

        internal IResultObject Rows(Func<List<KeyValuePair<WmiData, WmiData>>> select)
        {
            Connected();
            try
            {
                return new ResultObject(select().Select(row => new ResultObject(this, row.Value, row.Key)).ToList());
            }
            catch (WqlException e)
            {
                throw new SmsQueryException(e.Message, unchecked((int)0x80041017));
            }
        }
    }

    internal sealed class ResultObject : IResultObject, IHasData
    {
        private readonly ConnectionManagerBase connection;
        private readonly WmiData data;
        private WmiData stored;
        private readonly List<ResultObject> rows;
        private readonly ResultObject owner;
        private readonly string name;

        internal ResultObject(ConnectionManagerBase connection, WmiData data, WmiData stored)
        {
            this.connection = connection;
            this.data = data;
            this.stored = stored;
        }

        internal ResultObject(List<ResultObject> rows)
        {
            this.rows = rows;
        }

        private ResultObject(ResultObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public WmiData Data
        {
            get { return data; }
        }

        internal WmiData Stored
        {
            get { return stored; }
        }

        public IResultObject this[string propertyName]
        {
            get { return new ResultObject(Instance, propertyName); }
        }

        private ResultObject Instance
        {
            get
            {
                if (data == null)
                {
                    throw new InvalidOperationException("Not an object");
                }
                return this;
            }
        }

        private object Value
        {
            get { return Owner.data[name]; }
            set { Owner.data.Values[name] = Repository.Unwrap(value); }
        }

        private ResultObject Owner
        {
            get
            {
                if (owner == null)
                {
                    throw new InvalidOperationException("Not a property value");
                }
                return owner;
            }
        }

        public string StringValue
        {
            get { return Repository.Text(Value); }
            set { Value = value; }
        }

        public bool BooleanValue
        {
            get { return Value != null && Convert.ToBoolean(Value, CultureInfo.InvariantCulture); }
            set { Value = value; }
        }

        public int IntegerValue
        {
            get { return Value == null ? 0 : Convert.ToInt32(Value, CultureInfo.InvariantCulture); }
        }

        public string[] StringArrayValue
        {
            get
            {
                var array = Value as Array;
                return array == null ? null : array.Cast<object>().Select(Repository.Text).ToArray();
            }
        }

        public object[] ObjectArrayValue
        {
            get
            {
                var array = Value as Array;
                return array == null ? null : array.Cast<object>().Select(Owner.Wrap).ToArray();
            }
        }

        public object ObjectValue
        {
            get { return Owner.Wrap(Value); }
            set { Value = value; }
        }

        /// <summary>Each property as text; an array as {a},{b}.</summary>
        public Dictionary<string, string> PropertyList
        {
            get
            {
                var list = new Dictionary<string, string>();
                foreach (var pair in Instance.data.Values)
                {
                    var array = pair.Value as Array;
                    list[pair.Key] = array == null
                        ? Repository.Text(pair.Value) ?? string.Empty
                        : string.Join(",", array.Cast<object>().Select(e => "{" + Repository.Text(e) + "}"));
                }
                return list;
            }
        }

        /// <summary>The property names that the instances of this object's class carry.</summary>
        public List<string> PropertyNames
        {
            get
            {
                lock (Repository.Sync)
                {
                    return Repository.Namespace(connection.Server, connection.NamespacePath)
                        .Where(i => Repository.IsClass(i, Instance.data.ClassName))
                        .Concat(new[] { data })
                        .SelectMany(i => i.Values.Keys)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
        }

        public IResultObject Properties
        {
            get { return Instance; }
        }

        public void Get()
        {
            if (Instance.stored != null)
            {
                Reload();
            }
        }

        internal void Reload()
        {
            try
            {
                data.CopyFrom(Repository.Load(connection.Server, connection.NamespacePath, stored));
            }
            catch (WqlException e)
            {
                throw new SmsQueryException(e.Message, ConnectionManagerBase.NotFound);
            }
        }

        public void Put()
        {
            stored = Repository.Save(Instance.connection.Server, connection.NamespacePath, stored, data);
            Reload();
        }

        public void Delete()
        {
            try
            {
                Repository.Delete(Instance.connection.Server, connection.NamespacePath, stored);
            }
            catch (WqlException e)
            {
                throw new SmsQueryException(e.Message, ConnectionManagerBase.NotFound);
            }
        }

        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams)
        {
            return SiteMethods.Invoke(connection, Instance.data.ClassName, methodName, this, inParams);
        }

        /// <summary>The embedded objects of an array property.</summary>
        public List<IResultObject> GetArrayItems(string propertyName)
        {
            var array = Instance.data[propertyName] as Array;
            return array == null
                ? new List<IResultObject>()
                : array.Cast<object>().Select(Wrap).OfType<IResultObject>().ToList();
        }

        private object Wrap(object value)
        {
            var embedded = value as WmiData;
            return embedded == null ? value : new ResultObject(connection, embedded.Clone(), null);
        }

        /// <summary>A result set gives its rows; an object gives itself once.</summary>
        public IEnumerator GetEnumerator()
        {
            return rows != null ? rows.GetEnumerator() : new[] { Instance }.GetEnumerator();
        }
    }

    /// <summary>The site's class and instance methods that the project calls.</summary>
    internal static class SiteMethods
    {
        public static IResultObject Invoke(ConnectionManagerBase connection, string className, string methodName,
            ResultObject target, Dictionary<string, object> inParams)
        {
            var result = new WmiData("__PARAMETERS");
            result.Values["ReturnValue"] = 0;
            inParams = inParams ?? new Dictionary<string, object>();
            lock (Repository.Sync)
            {
                switch ((className + "." + methodName).ToUpperInvariant())
                {
                    case "SMS_SITE.IMPORTMACHINEENTRY":
                        ImportMachineEntry(connection, inParams, result);
                        break;
                    case "SMS_COLLECTIONRULEQUERY.VALIDATEQUERY":
                        result.Values["ReturnValue"] = connection.IsQueryValid(Param(inParams, "WQLQuery") as string);
                        break;
                    // For AddMembershipRule this stub's result holds only ReturnValue, while the
                    // site's SMS_Collection method also returns a QueryID out parameter.
                    case "SMS_COLLECTION.ADDMEMBERSHIPRULE":
                    case "SMS_COLLECTION.DELETEMEMBERSHIPRULE":
                        ChangeRules(connection, Saved(target), Repository.Unwrap(Param(inParams, "collectionRule")) as WmiData,
                            methodName.StartsWith("Add", StringComparison.OrdinalIgnoreCase));
                        break;
                    case "SMS_COLLECTION.REQUESTREFRESH":
                        Saved(target).Values["CurrentStatus"] = 5;
                        break;
                    default:
                        throw new SmsQueryException("Method not found: " + className + "." + methodName, unchecked((int)0x80041055));
                }
                if (target != null)
                {
                    target.Reload();
                }
            }
            return new ResultObject(connection, result, null);
        }

        private static object Param(Dictionary<string, object> inParams, string name)
        {
            object value;
            return inParams.TryGetValue(name, out value) ? value : null;
        }

        private static WmiData Saved(ResultObject target)
        {
            if (target == null || target.Stored == null)
            {
                throw new SmsQueryException("The object has not been saved", ConnectionManagerBase.NotFound);
            }
            return target.Stored;
        }

        /// <summary>
        /// Finds the system record with the NetbiosName, MACAddress or SMBIOSGUID given, or creates
        /// one with the next ResourceID.
        /// </summary>
        private static void ImportMachineEntry(ConnectionManagerBase connection, Dictionary<string, object> inParams, WmiData result)
        {
            string netbiosName = Param(inParams, "NetbiosName") as string;
            string mac = Param(inParams, "MACAddress") as string;
            string guid = Param(inParams, "SMBIOSGUID") as string;
            List<WmiData> instances = Repository.Namespace(connection.Server, connection.NamespacePath);
            List<WmiData> systems = instances.Where(i => Repository.IsClass(i, "SMS_R_System")).ToList();
            WmiData system = systems.FirstOrDefault(i => Same(i["NetbiosName"], netbiosName) || Same(i["SMBIOSGUID"], guid)
                || ((i["MACAddresses"] as Array) ?? new object[0]).Cast<object>().Any(m => Same(m, mac)));
            bool exists = system != null;
            if (!exists)
            {
                system = new WmiData("SMS_R_System");
                system.Values["ResourceID"] = systems.Select(i => Convert.ToInt32(i["ResourceID"] ?? 0, CultureInfo.InvariantCulture))
                    .DefaultIfEmpty(16777216).Max() + 1;
                system.Values["Name"] = netbiosName;
                system.Values["NetbiosName"] = netbiosName;
                instances.Add(system);
            }
            if (!exists || true.Equals(Param(inParams, "OverwriteExistingRecord")))
            {
                system.Values["MACAddresses"] = new[] { mac };
                if (guid != null)
                {
                    system.Values["SMBIOSGUID"] = guid;
                }
            }
            result.Values["ResourceID"] = system["ResourceID"];
            result.Values["MachineExists"] = exists;
        }

        private static bool Same(object value, string text)
        {
            return text != null && string.Equals(Repository.Text(value), text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Keeps a collection's query rules in its CollectionRules.</summary>
        private static void ChangeRules(ConnectionManagerBase connection, WmiData collection, WmiData rule, bool add)
        {
            if (rule == null)
            {
                throw new SmsQueryException("No collection rule given", unchecked((int)0x80041008));
            }
            var rules = ((collection["CollectionRules"] as object[]) ?? new object[0]).OfType<WmiData>().ToList();
            if (add)
            {
                if (!connection.IsQueryValid(rule["QueryExpression"] as string))
                {
                    throw new SmsQueryException("Invalid query: " + rule["QueryExpression"], unchecked((int)0x80041017));
                }
                rules.Add(rule);
            }
            else
            {
                WmiData old = rules.FirstOrDefault(r => Equals(r["RuleName"], rule["RuleName"]) && Equals(r["QueryExpression"], rule["QueryExpression"]));
                if (old == null)
                {
                    throw new SmsQueryException("No such rule: " + rule["RuleName"], ConnectionManagerBase.NotFound);
                }
                rules.Remove(old);
            }
            collection.Values["CollectionRules"] = rules.Cast<object>().ToArray();
        }
    }
}

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : ConnectionManagerBase
    {
        public WqlConnectionManager(SmsNamedValuesDictionary namedValues)
        {
            Context = namedValues ?? new SmsNamedValuesDictionary();
        }

        public SmsNamedValuesDictionary Context { get; private set; }

        public void Connect(string serverName)
        {
            Connect(serverName, null, null);
        }

        /// <summary>
        /// Passwords are not checked. User credentials on a connection to this machine are refused
        /// with 0x80041064, as WMI does.
        /// </summary>
        public void Connect(string serverName, string userName, string password)
        {
            if (!string.IsNullOrEmpty(userName) && Repository.IsLocal(serverName))
            {
                throw new SmsQueryException("User credentials cannot be used for local connections", unchecked((int)0x80041064));
            }
            string siteCode = Repository.SiteCode(serverName);
            if (string.IsNullOrEmpty(siteCode))
            {
                throw new SmsException("No SMS Provider was found on " + serverName);
            }
            Server = serverName;
            NamespacePath = @"root\sms\site_" + siteCode;
            NamedValueDictionary["ServerName"] = serverName;
            NamedValueDictionary["ConnectedSiteCode"] = siteCode;
        }

        /// <summary>
        /// Dispose does nothing in this stub, so no connection is released.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString()
        {
            return @"\\" + Server + @"\" + NamespacePath;
        }
    }
}

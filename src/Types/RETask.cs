namespace DLC.ConfigUtility.Types
{
    /// <summary>
    /// A task run against a server. Its ToString() is what task status records store as the task
    /// type.
    /// </summary>
    public class RETask
    {
        public RETask(string hostName, string taskUniqueName)
        {
            HostName = hostName;
            TaskUniqueName = taskUniqueName;
        }

        public string HostName { get; private set; }

        public string TaskUniqueName { get; private set; }
    }
}

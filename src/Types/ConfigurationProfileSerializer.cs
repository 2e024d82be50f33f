using System;
using System.IO;
using System.Xml.Serialization;
using DLC.ConfigUtility.Common;

namespace DLC.ConfigUtility.Types
{
    /// <summary>
    /// Saves objects to XML files and reads them back.
    /// </summary>
    public static class ConfigurationProfileSerializer
    {
        public static void Serialize(string host, string filePath, object value)
        {
            using (var writer = new StreamWriter(filePath))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
            }
            DLCUtilLogger.Instance.WriteServerInfo(host, "Saved " + value.GetType().Name + " to " + filePath);
        }

        /// <summary>
        /// Gives null (the default) for a file that cannot be read as a T.
        /// </summary>
        public static T DeSerialize<T>(string host, string filePath)
        {
            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                DLCUtilLogger.Instance.WriteServerError(host, "Unable to read " + filePath, ex);
                return default(T);
            }
        }
    }
}

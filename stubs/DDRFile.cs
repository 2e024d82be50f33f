// Stand-in for smsclictr.automation.DDRFile, which builds discovery data records (DDR files) for a
// Configuration Manager site. It keeps each property with its width and flags, and DDRWrite writes
// them as one text file: a first line "resource type|agent|site code", then one line per property,
// "name|flags|width|value", with one more "|value" for each further element of an array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace smsclictr.automation
{
    public class DDRFile
    {
        [Flags]
        public enum DDRPropertyFlagsEnum
        {
            ADDPROP_NONE = 0,
            ADDPROP_REPLACE = 1,
            ADDPROP_KEY = 8,
            ADDPROP_ARRAY = 16,
            ADDPROP_NAME = 68,
            ADDPROP_NAME2 = 132
        }

        private readonly List<string> lines = new List<string>();

        public DDRFile(string resourceType, string agentName, string siteCode)
        {
            lines.Add(string.Join("|", resourceType, agentName, siteCode));
        }

        public void DDRAddString(string propertyName, string value, int width, DDRPropertyFlagsEnum flags)
        {
            DDRAddStringArray(propertyName, new[] { value }, width, flags);
        }

        public void DDRAddStringArray(string propertyName, string[] values, int width, DDRPropertyFlagsEnum flags)
        {
            lines.Add(string.Join("|", new[] { propertyName, flags.ToString(), width.ToString() }.Concat(values ?? new string[0])));
        }

        public void DDRAddInteger(string propertyName, int value, DDRPropertyFlagsEnum flags)
        {
            lines.Add(string.Join("|", propertyName, flags.ToString(), "int", value.ToString()));
        }

        public void DDRWrite(string filePath)
        {
            File.WriteAllLines(filePath, lines);
        }
    }
}

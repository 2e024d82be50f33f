/*
 * Declares an empty utility class with only a parameterless constructor.
 */
using System.Management;

namespace sccmutilities
{
    public class OSDUtils
    {
        public OSDUtils()
        {

        }
    }
}

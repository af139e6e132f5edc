// Stands in for Privobex.Installer.Detection from the maker's installer framework: reads what an
// existing installation left behind.
using System.Linq;
using System.Xml.Linq;

namespace Privobex.Installer
{
    public static class Detection
    {
        /// <summary>
        /// The value of an appSettings key in a .config file, or null when the key is not there.
        /// </summary>
        public static string ReadConfigValue(string configFilePath, string key)
        {
            return XDocument.Load(configFilePath)
                .Descendants("appSettings")
                .Elements("add")
                .Where(e => (string)e.Attribute("key") == key)
                .Select(e => (string)e.Attribute("value"))
                .FirstOrDefault();
        }
    }
}

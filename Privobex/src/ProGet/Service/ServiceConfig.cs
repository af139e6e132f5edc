/*
 * Exposes the service settings as static properties backed by one private ProGetConfigBase
 * instance created with the name "Service". Each getter falls back to a default when the stored
 * text is missing or does not parse.
 */
using Privobex.Configuration;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Service
{
    internal sealed class ServiceConfig : ProGetConfigBase
    {
        private static readonly ServiceConfig instance = new ServiceConfig();
        private ServiceConfig()
            : base("Service")
        {
        }

        public static int FeedIndexerThrottle
        {
            // When ParseN gives null for the stored text, the throttle falls back to -1.
            get { return Int.ParseN(instance.ReadValue("FeedIndexerThrottle")) ?? -1; }
            set { instance.WriteValue("FeedIndexerThrottle", value.ToString()); }
        }
        public static int DropPathMonitorExecuterThrottle
        {
            get { return Int.ParseN(instance.ReadValue("DropPathMonitorExecuterThrottle")) ?? 60; }
            set { instance.WriteValue("DropPathMonitorExecuterThrottle", value.ToString()); }
        }
        public static bool UseFileSystemWatcher
        {
            get
            {
                bool val;
                // Defaults to true: only text that parses as "false" turns this off, and missing
                // or invalid text yields true.
                return !bool.TryParse(instance.ReadValue("UseFileSystemWatcher"), out val) || val;
            }
            set { instance.WriteValue("UseFileSystemWatcher", value.ToString()); }
        }
        public static bool HighAvailabilityMode
        {
            get
            {
                bool val;
                // Defaults to false: only a value that parses as "true" turns it on; missing or
                // garbage text yields false.
                return bool.TryParse(instance.ReadValue("HighAvailabilityMode"), out val) && val;
            }
            set { instance.WriteValue("HighAvailabilityMode", value.ToString()); }
        }
        public static string MessengerEndpoint
        {
            // Read from the application's appSettings rather than the Service store, so this
            // property has no setter.
            get { return System.Configuration.ConfigurationManager.AppSettings["MessengerEndpoint"].NullIf(string.Empty); }
        }
    }
}

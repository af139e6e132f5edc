/*
 * Exposes web application settings as static properties backed by one private ProGetConfigBase
 * instance created with the name "WebApp". Each property reads or writes its value under a key
 * equal to its own name. When a setting is unset, the getter returns a fixed default.
 * MessengerEndpoint instead comes from the application's appSettings and has no setter.
 */
using System.Configuration;
using static Privobex.PrivobexLib;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication
{
    internal sealed class WebAppConfig : ProGetConfigBase
    {
        /// <summary>
        /// A single instance is created when the type initializes, and the private constructor
        /// keeps other code from creating more. Every property goes through it.
        /// </summary>
        private static WebAppConfig i = new WebAppConfig();

        private WebAppConfig() : base("WebApp")
        {
        }

        public static string WebCustomErrors
        {
            get { return i.ReadValue("WebCustomErrors"); }
            set { i.WriteValue("WebCustomErrors", value); }
        }
        public static bool LiveHelpEnabled
        {
            // A missing value reads as false. IntegratedAuthenticationEnabled,
            // IgnoreServiceWarning and ShowDeployFeatures also default to false.
            get { return i.ReadBoolean("LiveHelpEnabled") ?? false; }
            set { i.WriteValue("LiveHelpEnabled", value); }
        }
        public static bool IntegratedAuthenticationEnabled
        {
            get { return i.ReadBoolean("IntegratedAuthenticationEnabled") ?? false; }
            set { i.WriteValue("IntegratedAuthenticationEnabled", value); }
        }
        public static bool IgnoreServiceWarning
        {
            get { return i.ReadBoolean("IgnoreServiceWarning") ?? false; }
            set { i.WriteValue("IgnoreServiceWarning", value); }
        }
        public static int DebugLevel
        {
            // A missing value reads as 0.
            get { return i.ReadInt32("DebugLevel") ?? 0; }
            set { i.WriteValue("DebugLevel", value); }
        }
        public static string CustomHomePageHtml
        {
            get { return i.ReadValue("CustomHomePageHtml"); }
            set { i.WriteValue("CustomHomePageHtml", value); }
        }
        public static bool ShowDeployFeatures
        {
            get { return i.ReadBoolean("ShowDeployFeatures") ?? false; }
            set { i.WriteValue("ShowDeployFeatures", value); }
        }
        public static bool LoadBalancingMode
        {
            // Unlike the other boolean settings here, this one defaults to true when unset.
            get { return i.ReadBoolean("LoadBalancingMode") ?? true; }
            set { i.WriteValue("LoadBalancingMode", value); }
        }
        public static string MessengerEndpoint
        {
            // Read from appSettings rather than the WebApp store, so it cannot be changed through
            // this class. The value is passed through NullIf with the empty string.
            get { return ConfigurationManager.AppSettings["MessengerEndpoint"].NullIf(string.Empty); }
        }
        public static int UserDirectoryId
        {
            // A missing value reads as directory 1.
            get { return i.ReadInt32("UserDirectoryId") ?? 1; }
            set { i.WriteValue("UserDirectoryId", value); }
        }
    }
}

/*
 * Exposes web application settings as static string and bool properties, each reading or writing
 * one named key through a single private instance built with "WebApp". That instance's config
 * source is DbConfig, which reads and writes each value by calling stored procedures with a scope
 * and a key.
 */
using System;
using Privobex.ProGet.WebApplication.Data;

namespace Privobex.ProGet.WebApplication
{
    internal sealed class ProGetConfig : Configuration.Config
    {
        private static readonly ProGetConfig i = new ProGetConfig();

        private ProGetConfig() : base("WebApp") { }

        public static string LicenseKey
        {
            get { return i.ReadValue("LicenseKey"); }
            set { i.WriteValue("LicenseKey", value); }
        }

        public static string WebCustomErrors
        {
            get { return i.ReadValue("WebCustomErrors"); }
            set { i.WriteValue("WebCustomErrors", value); }
        }

        public static string PackagesRootPath
        {
            get { return i.ReadValue("PackagesRootPath"); }
            set { i.WriteValue("PackagesRootPath", value); }
        }

        public static string ApiKey
        {
            get { return i.ReadValue("ApiKey"); }
            set { i.WriteValue("ApiKey", value); }
        }

        public static string IntegrationUrl
        {
            get { return i.ReadValue("IntegrationUrl"); }
            set { i.WriteValue("IntegrationUrl", value); }
        }

        public static bool LiveHelpEnabled
        {
            // Boolean.Parse accepts only true or false, in any case, and throws on null or other
            // text. The setter writes True or False, which parses back.
            get { return Boolean.Parse(i.ReadValue("LiveHelpEnabled")); }
            set { i.WriteValue("LiveHelpEnabled", value.ToString()); }
        }

        protected override Configuration.Sources.IConfigSource GetConfigSource()
        {
            return DbConfig.Instance;
        }

        /// <summary>
        /// Its methods are explicit interface implementations, so they can be called only through
        /// IConfigSource.
        /// </summary>
        private class DbConfig : Configuration.Sources.IConfigSource
        {
            public static Configuration.Sources.IConfigSource Instance = new DbConfig();

            string Configuration.Sources.IConfigSource.ReadConfigValue(string scope, string key)
            {
                // The null argument is the output slot; Value_Text is read only after
                // ExecuteNonQuery has run the procedure and filled it.
                var proc = StoredProcs.Configuration_GetValue(scope, key, null);
                proc.ExecuteNonQuery();
                return proc.Value_Text;
            }

            void Configuration.Sources.IConfigSource.WriteConfigValue(string scope, string key, string value)
            {
                StoredProcs.Configuration_SetValue(scope, key, value).ExecuteNonQuery();
            }
        }
    }
}

/*
 * Holds the hub's settings, loads them once from an XML file, and writes them back. The first read
 * of Instance runs Load, which tries a config file beside the application, then the shared file
 * under the common application data folder, then built-in defaults. Any exception during loading
 * also yields the defaults. A file that lacks package source, extensions path or integration URL
 * gets those values from CreateDefault, while missing booleans become false. Save writes only
 * settings that are set, and the nested ProxyConfig is written only when it differs from its
 * defaults; its Apply pushes the proxy choice into process-wide HTTP defaults.
 */
using System.Xml.Linq;

namespace TordeLin.Configuration
{
    public sealed class HubConfig
    {
        /// <summary>
        /// Lazy runs Load at most once, on the first read of Instance, so later changes to the
        /// files on disk are not picked up by the running process.
        /// </summary>
        private static readonly Lazy<HubConfig> instance = new(Load);

        public HubConfig(string configFileName, ProxyConfig proxyConfig)
        {
            this.ConfigFileName = configFileName;
            this.Proxy = proxyConfig;
        }
        /// <summary>
        /// The ProxyConfig built by the parameterless constructor has IsDefault true, so Save
        /// leaves out the Proxy element for such an instance.
        /// </summary>
        public HubConfig(string configFileName) :this(configFileName, new())
        {
        }

        public static HubConfig Instance => instance.Value;

        public string ConfigFileName { get; }
        public string? PackageSource { get; set; }
        public string? IntegrationUrl { get; set; }
        public bool PortableMode { get; set; }        
        public bool ShowCIBuilds { get; set; }

        public string? ResolvedPackageSource
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.PackageSource) || !this.PackageSource.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    return this.PackageSource;

                // Unescaping first lets encoded characters such as %20 be checked as part of a
                // real path.
                var local = Uri.UnescapeDataString(this.PackageSource["file://".Length..]);
                if (!Path.IsPathRooted(local))
                {
                    // Path.Combine joins with backslashes on Windows, so they are turned into
                    // forward slashes to keep the result URI-shaped.
                    var root = Path.Combine(AppContext.BaseDirectory, local).Replace('\\', '/');
                    return "file://" + Uri.EscapeUriString(root);
                }

                return this.PackageSource;
            }
        }

        public string? RompExtensionsPath { get; set; }
        public string? Culture { get; set; }
        public ProxyConfig Proxy { get; }

        /// <summary>
        /// Serves both as the last fallback and as the source of values that a loaded file leaves
        /// out; its file name is the shared path, so Save on it writes there.
        /// </summary>
        public static HubConfig CreateDefault() => new(GetDefaultConfigPath())
        {
            PackageSource = "https://feeds.example/upack/Products",
            RompExtensionsPath = AppContext.BaseDirectory,
            IntegrationUrl = "https://portal.example/services/v1"
        };

        public Privobex.UPack.Net.UniversalFeedClient GetFeedClient()
        {
            return new Privobex.UPack.Net.UniversalFeedClient(
                new Privobex.UPack.Net.UniversalFeedEndpoint(this.ResolvedPackageSource, true),
                new Privobex.UPack.Net.DefaultApiTransport() { UserAgent = $"TordeLin/{typeof(HubConfig).Assembly.GetName().Version}" }
            ); 
        }

        public void Save() => this.Save(this.ConfigFileName);

        private void Save(string fileName)
        {
            // Returning an empty sequence rather than null makes XElement add nothing, so an unset
            // setting writes no element, and a later Load fills it from the defaults again.
            object element(string name, object? value)
            {
                if (value != null)
                {
                    return new XElement(name, value);
                }

                return Enumerable.Empty<object>();
            }

            // The two booleans can never be null, so PortableMode and ShowCIBuilds are always
            // written, even when false.
            var root = new XElement(
                "DesktopHubConfig",
                element(nameof(this.PackageSource), this.PackageSource),
                element(nameof(this.RompExtensionsPath), this.RompExtensionsPath),
                element(nameof(this.IntegrationUrl), this.IntegrationUrl),
                element(nameof(this.PortableMode), this.PortableMode),
                element(nameof(this.ShowCIBuilds), this.ShowCIBuilds),
                element(nameof(this.Culture), this.Culture),
                this.Proxy.IsDefault ? Enumerable.Empty<object>() : this.Proxy.ToXElement()
            );

            var doc = new XDocument(root);

            // Creating the folder first lets the first save to the shared path succeed when the
            // folder does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
            doc.Save(fileName);
        }

        private static string GetDefaultConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "SharedConfig", "DesktopHub.config");
        private static string GetLocalConfigFilePath() => Path.Combine(AppContext.BaseDirectory, "DesktopHub.config");

        /// <summary>
        /// The local file wins over the shared one; each file-level Load returns null when the file
        /// is absent or has a different root name, which passes control to the next choice.
        /// </summary>
        private static HubConfig Load()
        {
            try
            {
                return Load(GetLocalConfigFilePath())
                    ?? Load(GetDefaultConfigPath())
                    ?? CreateDefault();
            }
            catch
            {
                return CreateDefault();
            }
        }
        /// <summary>
        /// Casting an element to bool? parses its text and throws on text it cannot read; the catch
        /// in the caller then replaces the whole configuration with defaults.
        /// </summary>
        private static HubConfig? Load(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Built only to borrow the default values for elements this file leaves out.
                var defaultConfigData = CreateDefault();

                var doc = XDocument.Load(fileName);
                var element = doc.Root!;

                if (element.Name.LocalName == "DesktopHubConfig")
                {
                    var proxyElement = element.Element("Proxy");

                    // Culture has no default, so it stays null when the element is missing.
                    return new(fileName, proxyElement != null ? new(proxyElement) : new())
                    {
                        PackageSource = (string?)element.Element(nameof(PackageSource)) ?? defaultConfigData.PackageSource,
                        RompExtensionsPath = (string?)element.Element(nameof(RompExtensionsPath)) ?? defaultConfigData.RompExtensionsPath,
                        IntegrationUrl = (string?)element.Element(nameof(IntegrationUrl)) ?? defaultConfigData.IntegrationUrl,
                        PortableMode = (bool?)element.Element(nameof(PortableMode)) ?? default,
                        ShowCIBuilds = (bool?)element.Element(nameof(ShowCIBuilds)) ?? default,
                        Culture = (string?)element.Element(nameof(Culture)),
                    };
                }
            }

            return null;
        }

        public sealed class ProxyConfig
        {
            /// <summary>
            /// These values are exactly the ones IsDefault checks for: enabled, system proxy, local
            /// bypass, no default credentials, no address and no bypass entries.
            /// </summary>
            public ProxyConfig()
            {
                this.Enabled = true;
                this.UseSystemDefault = this.BypassLocal = true;
            }
            public ProxyConfig(XElement proxyElement)
            {
                // Missing attributes fall back to the same values as the parameterless
                // constructor, so an empty Proxy element reads back as the default configuration.
                this.Enabled = (bool?)proxyElement.Attribute(nameof(Enabled)) ?? true;
                this.UseDefaultCredentials = (bool?)proxyElement.Attribute(nameof(UseDefaultCredentials)) ?? default;
                this.BypassLocal = (bool?)proxyElement.Attribute(nameof(BypassLocal)) ?? true;
                this.ProxyAddress = (string?)proxyElement.Attribute(nameof(ProxyAddress));
                // Whitespace-only addresses are stored as null, so a blank attribute counts as "no
                // address" for IsDefault.
                if (string.IsNullOrWhiteSpace(this.ProxyAddress))
                    this.ProxyAddress = null;

                // With no UseSystemDefault attribute, the system proxy is used: ToXElement omits
                // the attribute when it is true.
                this.UseSystemDefault = (bool?)proxyElement.Attribute(nameof(UseSystemDefault)) ?? true;

                // Blank Bypass entries are dropped and the rest are trimmed.
                foreach (var el in proxyElement.Elements("Bypass"))
                {
                    var address = (string?)el;
                    if (!string.IsNullOrWhiteSpace(address))
                        this.BypassList.Add(address.Trim());
                }
            }

            public bool Enabled { get; set; }
            public bool UseSystemDefault { get; set; }
            public bool UseDefaultCredentials { get; set; }
            public bool BypassLocal { get; set; }
            public string? ProxyAddress { get; set; }
            public List<string> BypassList { get; } = new();

            /// <summary>
            /// Save uses this to decide whether the Proxy element is written at all.
            /// </summary>
            public bool IsDefault => this.Enabled && string.IsNullOrEmpty(this.ProxyAddress) && this.UseSystemDefault && this.BypassList.Count == 0 && this.BypassLocal && !this.UseDefaultCredentials;

            /// <summary>
            /// An attribute that equals its default is omitted, and this round-trips because the
            /// XElement constructor supplies the same defaults when an attribute is absent.
            /// </summary>
            public XElement ToXElement()
            {
                object bypassElements()
                {
                    if (this.BypassList.Count == 0)
                        return Enumerable.Empty<object>();

                    return this.BypassList.Select(i => new XElement("Bypass", i));
                }

                return new XElement(
                    "Proxy",
                    OptionalAttribute(nameof(Enabled), Enabled, true),
                    OptionalAttribute(nameof(UseSystemDefault), UseSystemDefault, true),
                    OptionalAttribute(nameof(UseDefaultCredentials), UseDefaultCredentials),
                    OptionalAttribute(nameof(BypassLocal), BypassLocal, true),
                    OptionalAttribute(nameof(ProxyAddress), ProxyAddress),
                    bypassElements()
                );
            }

            /// <summary>
            /// Three cases: enabled with system default uses the system proxy and ignores the
            /// address and bypass settings; enabled without it builds a WebProxy from those
            /// settings; disabled sends requests without a proxy.
            /// </summary>
            public void Apply()
            {
                if (this.Enabled)
                {
                    if (this.UseSystemDefault)
                    {
                        System.Net.Http.HttpClient.DefaultProxy = System.Net.WebRequest.GetSystemWebProxy();
                    }
                    else
                    {
                        // A blank address leaves Address null.
                        System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy()
                        {
                            Address = !string.IsNullOrWhiteSpace(this.ProxyAddress) ? new(this.ProxyAddress) : null,
                            BypassList = this.BypassList.ToArray(),
                            BypassProxyOnLocal = this.BypassLocal,
                            UseDefaultCredentials = this.UseDefaultCredentials
                        };

                    }
                }
                else
                {
                    // A WebProxy with no address makes HttpClient connect directly; clearing
                    // WebRequest.DefaultWebProxy does the same for the older WebRequest API.
                    System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy();
                    System.Net.WebRequest.DefaultWebProxy = null;
                }

            }

            /// <summary>
            /// Writes an XML attribute (which can be .AddRange'd to an XElement)
            /// </summary>
            /// <param name="name">The name of the attribute</param>
            /// <param name="value">Typed value of the attribute. If set to null, it will be omitted.</param>
            /// <param name="defaultValue">If set, the attribute be omitted if the value is defaultValue</param>
            internal static object OptionalAttribute<T>(string name, T value, T defaultValue = default!)
            {
                // Example: UseDefaultCredentials false equals the implicit default false and is
                // omitted, and BypassLocal true equals the explicit default true and is omitted as
                // well; for strings, the default null means only a null value is left out.
                if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
                {
                    return new XAttribute(name, value!);
                }

                return Enumerable.Empty<object>();
            }
        }
    }
}

/*
 * Exposes persisted settings as static properties grouped into nested static classes. Each getter
 * and setter builds a key from the section name plus the property name, which CallerMemberName
 * supplies, and passes it to oi.GetValue or oi.SetValue; for example Smtp.Host uses "Smtp.Host".
 * Getters supply defaults through ?? or AH.CoalesceString, and some check another source first: an
 * environment variable, app settings, a shared config file, or a fixed Linux path. The string
 * WriteValue helpers store the value and then call InvalidateCache, so CacheInvalidated fires
 * after each such write. A few helpers turn settings into objects or decisions: an SMTP client and
 * message, the process-wide proxy, a feed error log level, and a transactional license key change.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Privobex.ProGet.Configuration;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using LicensingInformation = Privobex.ProGet.Licensing.LicensingInformation;

namespace Privobex.ProGet;

[ConfigTable<ConfigSource>]
public static partial class ProGetConfig
{
    /// <summary>
    /// Raised synchronously on the thread that made the change, with a null sender because the
    /// class is static. A slow or throwing handler therefore delays or fails the setter or SetKey
    /// call that triggered it.
    /// </summary>
    public static event EventHandler? CacheInvalidated;

    /// <summary>
    /// Called by each section's string WriteValue after oi.SetValue returns, and by
    /// Licensing.SetKey after its transaction commits. oi.InvalidateCache runs before any handler,
    /// so handlers are notified only after that call has completed.
    /// </summary>
    public static void InvalidateCache()
    {
        oi.InvalidateCache();
        // The null-conditional invoke reads the delegate once before testing it, so a handler
        // unsubscribing on another thread cannot cause a NullReferenceException here.
        CacheInvalidated?.Invoke(null, EventArgs.Empty);
    }

    public static partial class Storage
    {
        /// <summary>
        /// Resolution order is the stored Storage.PackagesRootPath value, then the app settings
        /// entry, then a fixed Linux folder. On other systems with neither set, an error is logged
        /// and an empty string is returned, never null. Every package library getter below passes
        /// this path to Path.Combine, so each of those reads runs this getter too.
        /// </summary>
        [Description("""[DO NOT SET HERE] This value should be only set on Admin > Storage; this will be removed from Advanced Settings in ProGet 2027.""")]
        public static string? PackagesRootPath
        {
            get
            {
                // current approach, where it's set in the Admin UI
                var value1 = ReadPath();
                // IsNullOrEmpty means a stored empty string falls through to the app settings
                // lookup, while whitespace-only text is returned as it is.
                if (!string.IsNullOrEmpty(value1))
                    return value1;

                // back-compat, for some existing customers with this set in their ProGetService.exe.config file 
                var configManagerValue = System.Configuration.ConfigurationManager.AppSettings["ProGetConfig.Storage.PackagesRootPath"];
                // The app settings key is spelled with the full class path, unlike the
                // section-relative key passed to oi, so the two sources use different names for
                // the same setting.
                if (!string.IsNullOrEmpty(configManagerValue))
                    return configManagerValue;

                // back-compat, default folder on linux
                if (OperatingSystem.IsLinux())
                    return "/var/proget/packages";

                // The error is logged on every read that reaches this point, not once. Because
                // Path.Combine with an empty first part returns the second part alone, every
                // library fallback then becomes a bare relative name such as ".npm".
                Logger.Log(MessageLevel.Error, "PackagesRootPath was not set in .config file or the database. Make sure to restart the web application and/or service if the configuration value is added to a .config file.", "ProGet Configuration");
                return string.Empty;
            }
            // Only the stored value changes. The app settings entry is never written here, and
            // once a non-empty value is stored the getter returns it before looking at app
            // settings.
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? NuGetPackagesLibrary
        {
            // This property calls ReadValue where its neighbours call ReadPath; both build the
            // same key, here Storage.NuGetPackagesLibrary. The Path.Combine argument is evaluated
            // before AH.CoalesceString is called, so PackagesRootPath is read, and may log its
            // error, even when a library path is stored.
            get => AH.CoalesceString(ReadValue(), Path.Combine(PackagesRootPath, ".nugetv2"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? NpmPackagesLibrary
        {
            // This is the pattern for every library property that follows: key Storage.<property
            // name>, fallback built from PackagesRootPath plus a fixed subfolder. For example, a
            // root of /var/proget/packages gives /var/proget/packages/.npm as the fallback.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".npm"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ProGetPackagesLibrary
        {
            // The subfolder names are fixed strings. Renaming one changes the fallback path for
            // any installation that has no stored value for that library.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".proget"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? MavenArtifactLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".maven2"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DockerRepositoryLibrary
        {
            // DockerBlobStorageLibrary builds its fallback from this property, so a value stored
            // here also moves the fallback for blob storage.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".docker"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DockerBlobStorageLibrary
        {
            // The fallback chains through DockerRepositoryLibrary rather than PackagesRootPath.
            // When that getter yields /var/proget/packages/.docker, the fallback here is
            // /var/proget/packages/.docker/common. Each read therefore runs both getters and,
            // through them, PackagesRootPath.
            get => AH.CoalesceString(ReadPath(), Path.Combine(DockerRepositoryLibrary, "common"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? RubyGemsLibrary
        {
            // Like the other library properties, the setter stores only this key; the root path
            // and the other libraries are unaffected.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".rubygems"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? VsixLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".vsix"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? AssetLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".assets"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DebianPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".debian"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? PypiPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".pypi"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? HelmPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".helm"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? RpmPackagesLibrary
        {
            // The fallback is computed fresh on each read, so changing PackagesRootPath moves this
            // path too unless a value of its own is stored.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".rpm"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? CondaPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".conda"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ApkPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".apk"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? CranPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".cran"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? PubPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".pub"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? TerraformPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".terraform"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? CargoPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".cargo"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ComposerPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".composer"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ConanPackagesLibrary
        {
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".conan"));
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? OpenVsxPackagesLibrary
        {
            // This is the last library property that falls back to PackagesRootPath. A new package
            // type added here needs its own subfolder name so that it does not share a fallback
            // directory with another type.
            get => AH.CoalesceString(ReadPath(), Path.Combine(PackagesRootPath, ".openvsx"));
            set => WriteValue(value);
        }

        [Description("LocalStoragePath is the base storage location used by ProGet for cache/temporary data that is local to each instance. \nThis must not refer to a network share and must be on a local disk. To override this on a per-server level, this value \ncan be specified using the PROGET_LOCALSTORAGEPATH environment variable.")]
        public static string? LocalStoragePath
        {
            // Precedence is the environment variable, then the stored Storage.LocalStoragePath,
            // then a ProGet\LocalStorage folder under the common application data folder. The ??
            // operator tests only for null. On Linux, .NET maps CommonApplicationData to
            // /usr/share.
            get =>
                Environment.GetEnvironmentVariable("PROGET_LOCALSTORAGEPATH")
                ?? ReadValue()
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProGet", "LocalStorage");
            // Only the stored value is written. While the environment variable is set, reads keep
            // returning it no matter what is written here.
            set => WriteValue(value);
        }


        [Undisclosed]
        [Description("Global storage quota size for the whole instance of ProGet.\nWhen not set, there is no global storage limit.\nShould be specified in mb, gb, or tb.")]
        public static string? GlobalQuota
        {
            // The value is returned as raw text with its unit suffix; no size parsing or
            // validation happens in this getter.
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static long TotalSize
        {
            // Returns 0 whenever ReadValue<long>() yields null, so an unset total and a total of
            // zero cannot be told apart here.
            get => ReadValue<long>() ?? 0;
            set => WriteValue(value);
        }

        /// <summary>
        /// Adds nothing over ReadValue. CallerMemberName is filled in at ReadPath's own call site
        /// and then passed on explicitly, so the key is still the calling property's name, not
        /// "ReadPath".
        /// </summary>
        private static string? ReadPath([CallerMemberName] string? key = null) => ReadValue(key);

        /// <summary>
        /// The key is the section name, a dot and the property name; a call from VsixLibrary, for
        /// example, reads "Storage.VsixLibrary". ThrowIfNull fires only if a caller passes null
        /// explicitly, because CallerMemberName fills the argument otherwise. Every section below
        /// repeats this helper with its own prefix.
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Storage) + "." + key);
        }
        /// <summary>
        /// The value is stored first and the cache invalidated second. CacheInvalidated handlers
        /// therefore run only after oi.SetValue has returned. A null value is passed on unchanged.
        /// </summary>
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Storage) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Updates
    {
        /// <summary>
        /// The text of the DefaultValue attribute and the fallback passed to AH.CoalesceString are
        /// the same literal written twice, so both must change together.
        /// </summary>
        [Undisclosed, DefaultValue("Maintenance")]
        public static string? CheckPolicy
        {
            get => AH.CoalesceString(ReadValue(), "Maintenance");
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? LatestVersion
        {
            // The version is plain stored text; nothing in this section parses or compares
            // versions.
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// The version the user chose to skip; the update check leaves its stored information as
        /// it is when the latest version is this one.
        /// </summary>
        [Undisclosed]
        public static string? SkipVersion
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// The last update check's result: the update XML, gzip-compressed and base64-encoded.
        /// </summary>
        [Undisclosed]
        public static string? LatestUpdates
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool IncludeBeta
        {
            // Reads false until a value is stored, so beta updates are excluded by default.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Updates.SkipVersion". The build and guard are the same as in the
        /// Storage section.
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Updates) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Updates) + "." + key, value);

            // Same ordering as the other sections: the store happens first, then invalidation and
            // CacheInvalidated.
            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class ServiceUrls
    {
        /// <summary>
        /// Each endpoint in this section appears twice, in the DefaultValue attribute and as the
        /// getter's fallback. Both copies must be edited together to stay in step.
        /// </summary>
        [Undisclosed, DefaultValue("https://my.examplesoft.example/services/v1/activate")]
        public static string? LicenseActivation
        {
            get => AH.CoalesceString(ReadValue(), "https://my.examplesoft.example/services/v1/activate");
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("https://my.examplesoft.example/services/v1/request-keys")]
        public static string? LicenseRequest
        {
            get => AH.CoalesceString(ReadValue(), "https://my.examplesoft.example/services/v1/request-keys");
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("https://my.examplesoft.example/services/legacy/updates/proget")]
        public static string? ProductUpdates
        {
            get => AH.CoalesceString(ReadValue(), "https://my.examplesoft.example/services/legacy/updates/proget");
            set => WriteValue(value);
        }

        /// <summary>
        /// Unlike the other URLs in this section, no fallback is applied: the getter returns
        /// whatever oi.GetValue yields, including null.
        /// </summary>
        [Description("The URL used for the Examplesoft News RSS feed. The original value is: https://blog.examplesoft.example/rss.xml")]
        public static string? PrivobexNewsRss
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("https://security.examplesoft.example/vulndb/download")]
        public static string? VulnerabilitiesDatafileUrl
        {
            // The fallback is evaluated on every read, so clearing the stored value brings back
            // the built-in endpoint without a restart.
            get => AH.CoalesceString(ReadValue(), "https://security.examplesoft.example/vulndb/download");
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("https://feeds.dev.azure.com/")]
        public static string? AzureDevOpsFeeds
        {
            get => AH.CoalesceString(ReadValue(), "https://feeds.dev.azure.com/");
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("https://pkgs.dev.azure.com/")]
        public static string? AzureDevOpsPackages
        {
            get => AH.CoalesceString(ReadValue(), "https://pkgs.dev.azure.com/");
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "ServiceUrls.LicenseActivation".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(ServiceUrls) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(ServiceUrls) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Retention
    {
        /// <summary>
        /// The getter uses ??, so the fallback of 5 applies only when ReadValue&lt;int&gt;()
        /// returns null. It matches the DefaultValue attribute.
        /// </summary>
        [DefaultValue(5)]
        [Description("The number of recent execution logs for each execution type, regardless of the execution run date.")]
        public static int KeepLatestExecutionCount
        {
            get => ReadValue<int>() ?? 5;
            set => WriteValue(value);
        }

        [DefaultValue(30)]
        [Description("The number of days to retain execution logs for each execution type.")]
        public static int KeepExecutionPeriod
        {
            // No range check is done here, so zero or negative stored values are returned as they
            // are.
            get => ReadValue<int>() ?? 30;
            set => WriteValue(value);
        }

        [DefaultValue(1000)]
        [Description("The maximum number of log entries to retain.")]
        public static int KeepLogMessageCount
        {
            // All the count limits in this section have the same shape: a stored integer, or the
            // literal fallback, which also appears in the attribute.
            get => ReadValue<int>() ?? 1000;
            set => WriteValue(value);
        }

        [DefaultValue(1000)]
        [Description("The maximum number of notifications to retain.")]
        public static int KeepNotificationCount
        {
            get => ReadValue<int>() ?? 1000;
            set => WriteValue(value);
        }

        [DefaultValue(50)]
        [Description("The maximum number of notifier dispatch results to retain.")]
        public static int KeepDispatchResultCount
        {
            get => ReadValue<int>() ?? 50;
            set => WriteValue(value);
        }

        [DefaultValue(1000)]
        [Description("The maximum number of API key access log entries to retain.")]
        public static int KeepApiAccessLogCount
        {
            get => ReadValue<int>() ?? 1000;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static int KeepDatabaseBackupCount
        {
            // Reads 0 when nothing is returned. This is the only member of the section without a
            // DefaultValue attribute.
            get => ReadValue<int>() ?? 0;
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Retention.KeepExecutionPeriod".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Retention) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Retention) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Web
    {
        [Undisclosed, DefaultValue(true)]
        public static bool UsernamePasswordAuthenticationEnabled
        {
            // Reads true until a value is stored, matching the attribute.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool IntegratedAuthenticationEnabled
        {
            // The shared config file value wins whenever it is non-null, on every operating
            // system. The stored Web.IntegratedAuthenticationEnabled applies only when the file
            // value is null, and false after that.
            get => SharedConfig.IntegratedAuthenticationEnabled ?? ReadValue<bool>() ?? false;
            set
            {
                // On Linux the config file is left unchanged and only the stored value is written.
                // A non-null file value would therefore still override it when read.
                if (!OperatingSystem.IsLinux())
                {
                    SharedConfig.UpdateConfigFile(config => config.IntegratedAuthenticationEnabled = value);
                }

                // Runs on every operating system after any file update, so the stored copy follows
                // the file and cache invalidation happens.
                WriteValue(value);
            }
        }

        [Undisclosed]
        public static bool SAMLAuthenticationEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Description("Full root URL for this installation of ProGet. This should start with http:// or https://")]
        public static string? BaseUrl
        {
            // Returned exactly as stored; the getter neither checks the scheme nor trims a
            // trailing slash.
            get => ReadValue();
            set => WriteValue(value);
        }

        [Description("HTML which is added to the ProGet home page.")]
        public static string? CustomHomePageHtml
        {
            // The HTML is returned unencoded and unchanged.
            get => ReadValue();
            set => WriteValue(value);
        }

        [Description("Indicates whether browsing to the ProGet root page should force the user to log in to ProGet.")]
        public static bool HideHomePageFromAnonymousUser
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Description("Specifies the ID of the custom language to use.")]
        public static int? CustomLanguageId
        {
            // Null when nothing is stored. There is no fallback, so callers must handle a missing
            // ID.
            get => ReadValue<int>();
            set => WriteValue(value);
        }

        [Description("Specifies the preferred culture to use. If not specified, the system language is used.")]
        public static string? Culture
        {
            // Stored text wins. Otherwise the current thread's UI culture name is used, so the
            // fallback can differ from one thread to the next.
            get => ReadValue() ?? System.Globalization.CultureInfo.CurrentUICulture?.Name;
            set => WriteValue(value);
        }

        [DefaultValue(30)]
        [Description("The number of minutes to retain results of user privilege checks.")]
        public static int PrivilegeCacheExpiration
        {
            // The value is in minutes, per the description; the fallback of 30 matches the
            // attribute.
            get => ReadValue<int>() ?? 30;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(true)]
        public static bool PersonalApiKeysEnabled
        {
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(100)]
        public static int? ConcurrentRequestLimit
        {
            // Declared as int?, but the ?? 100 fallback means the getter never returns null.
            get => ReadValue<int>() ?? 100;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static int[] IntegratedAuthenticationBypass
        {
            // ReadArray yields trimmed, non-empty comma-separated entries, and each is parsed with
            // int.Parse. For example, stored "3, 7,,12" gives [3, 7, 12]. A non-numeric entry
            // makes int.Parse throw FormatException on read.
            get => (ReadArray() ?? [])?.Select(int.Parse).ToArray() ?? [];
            // Each number becomes text, and WriteArray joins them with ", ". An empty array passes
            // null on, so it reads back as an empty array. A null array makes value.Select throw
            // before anything is written.
            set => WriteArray(value.Select(num => num.ToString()).ToArray());
        }

        [Undisclosed]
        public static bool UseHttpsRedirection
        {
            // Same precedence as IntegratedAuthenticationEnabled: a non-null shared config file
            // value wins, then the stored value, then false.
            get => SharedConfig.UseHttpsRedirection ?? ReadValue<bool>() ?? false;
            set
            {
                // As with integrated authentication, the config file is updated only off Linux.
                if (!OperatingSystem.IsLinux())
                {
                    SharedConfig.UpdateConfigFile(config => config.UseHttpsRedirection = value);
                }

                // The stored copy is written on every operating system, after any file update.
                WriteValue(value);
            }
        }

        [Undisclosed]
        public static string? AdminBannerMessage
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static DateTime? AdminBannerExpiry
        {
            // Null when unset. The expiry is not compared with the clock here, unlike
            // LoupeEnabledUntil in IsLoupeEnabled.
            get => ReadValue<DateTime>();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static int? PostgresMigrationExecutionId
        {
            get => ReadValue<int>();
            set => WriteValue(value);
        }

        [Description("When set, prevents anonymous users from receiving live notifications on active pages.")]
        public static bool DisableAnonymousLiveNotifications
        {
            // Reads false until set, so anonymous users get live notifications unless this is
            // turned on.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        /// <summary>
        /// Missing or whitespace-only text gives null, not an empty array. Otherwise the text is
        /// split on commas, each piece is trimmed, and empty pieces are dropped; for example " a ,
        /// ,b " gives ["a","b"]. If only separators remain, as in ", ,", null is returned as well.
        /// </summary>
        private static string[]? ReadArray([CallerMemberName] string? key = null)
        {
            var value = ReadValue(key);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var entries = value.Trim().Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (entries.Length == 0)
                return null;

            return entries;
        }
        private static void WriteArray(string[]? value, [CallerMemberName] string? key = null)
        {
            // Null and zero-length arrays both pass null to WriteValue.
            if (value is not { Length: > 0 })
            {
                WriteValue(null, key);
            }
            else
            {
                // Entries are trimmed and blanks removed before joining with ", ", matching
                // ReadArray's parsing. For example, [" a", "", "b "] is stored as "a, b" and reads
                // back as ["a","b"]. An entry that itself contains a comma comes back as two
                // entries.
                var str = string.Join(", ", value.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)));
                // If every entry was blank the joined text is empty, and it is passed through
                // AH.NullIf against string.Empty before being stored.
                WriteValue(AH.NullIf(str, string.Empty), key);
            }
        }

        /// <summary>
        /// Keys here look like "Web.BaseUrl".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Web) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Web) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Api
    {
        [Undisclosed]
        public static bool UseHashedStorage
        {
            // Reads false until a value is stored.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(true)]
        public static bool PseudoKeysEnabled
        {
            // Reads true until set, matching the attribute.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool RequireExpiringKeys
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool PersonalKeysEnabled
        {
            // This property has no key of its own. Reads and writes go to
            // Web.PersonalApiKeysEnabled through Web's property, so the two properties always
            // report the same value.
            get => Web.PersonalApiKeysEnabled;
            set => Web.PersonalApiKeysEnabled = value;
        }

        [Undisclosed, DefaultValue(true)]
        public static bool CustomKeys
        {
            // Reads true until set, in step with the DefaultValue attribute.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Description("[Enterprise Only] Disable notifications of personal keys that are about to expire.")]
        public static bool DisablePersonalKeyExpiresNotification
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Api.RequireExpiringKeys".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Api) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Api) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Feeds
    {
        [Description("When true, retention policies will run without deleting any packages.")]
        public static bool RetentionDryRun
        {
            // Like most flags in this section, it reads false until a value is stored.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Description("When true, packages imported from a drop path will overwrite duplicate packages already in the feed.")]
        public static bool AllowDropPathImportOverwrite
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Description("Specifies the default policy for whether noncompliant packages can be downloaded. This can be overridden at the feed level.")]
        [DefaultValue(true)]
        public static bool AllowNoncompliantDownloads
        {
            // Reads true when unset, matching the DefaultValue attribute; this is the
            // instance-wide value only.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool TriggerDockerMetadataRebuild
        {
            // Nothing in this getter or setter resets the flag. It stays set until false is
            // written.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool TriggerHelmChartMetadataRebuild
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool TriggerApkChecksumRebuild
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ProGet23FeedMigrationState
        {
            // Free text with no fallback; the getter neither parses nor checks its format.
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Feeds.RetentionDryRun".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Feeds) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Feeds) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Diagnostics
    {
        [Description("The minimum log level to record in the diagnostics center. 0 is debug, 10 is info, 20 is warning, 30 is error." +
            " WARNING - Setting this to anything but the default level (20) will have a serious performance impact. Do not do so unless advised via support to do this.")]
        [DefaultValue((int)MessageLevel.Warning)]
        public static int MinimumLogLevel
        {
            // The fallback is MessageLevel.Warning cast to int, the same expression as the
            // attribute, so renaming or renumbering that enum member changes both.
            get => ReadValue<int>() ?? (int)MessageLevel.Warning;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static DateTime? LoupeEnabledUntil
        {
            get => ReadValue<DateTime>();
            set => WriteValue(value);
        }

        /// <summary>
        /// True only while a stored expiry exists and DateTime.UtcNow is still before it. Unset or
        /// past values give false; for example, an expiry one hour ahead returns true until that
        /// hour has passed. DateTime comparison uses ticks and ignores DateTimeKind, so the stored
        /// value is compared as if it were UTC.
        /// </summary>
        public static bool IsLoupeEnabled() => LoupeEnabledUntil is { } x && DateTime.UtcNow < x;

        [Description("The feed error logging strategy. A comma-separated list of numeric feed IDs to log errors at the warning level rather than debug." +
            " Invalid feed IDs are ignored from this setting. This can also be set to * (a single asterisk) to log all feed errors as warnings.")]
        public static string? FeedErrorLogging
        {
            // Raw text. GetFeedErrorLogLevel is where it is interpreted.
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DbVersion
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DbInfo
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool? SqlServerDbo
        {
            // When SharedConfig.PostgresEnabled is true, the stored value is ignored and true is
            // returned. Otherwise the result of ReadValue<bool>() is returned, which may be null.
            get => SharedConfig.PostgresEnabled ? true : ReadValue<bool>();
            set => WriteValue(value);
        }

        /// <summary>
        /// Maps FeedErrorLogging to a level. Unset or empty gives Debug; "*" gives Warning; a null
        /// feedId gives Warning whenever any strategy is set; otherwise Warning only if the ID is
        /// in the comma list. For example, with strategy "12, 7", feed 7 gives Warning, feed 8
        /// gives Debug, and null gives Warning.
        /// </summary>
        public static MessageLevel GetFeedErrorLogLevel(int? feedId)
        {
            // The property is read once per call, and the checks below run in order; the first one
            // that matches decides the level.
            var strategy = FeedErrorLogging;
            if (string.IsNullOrEmpty(strategy))
                return MessageLevel.Debug;
            // This is an exact comparison, so " * " with spaces is not the wildcard. It goes on to
            // the list check, where it matches no feed ID.
            if (strategy == "*")
                return MessageLevel.Warning;
            // Errors with no feed ID are logged as warnings as soon as any strategy is configured,
            // even one that names only particular feeds.
            if (!feedId.HasValue)
                return MessageLevel.Warning;

            // Entries are trimmed but not parsed, so "007" does not match feed 7 and non-numeric
            // entries simply never match. HasValue was checked above, so feedId.ToString() gives
            // the plain number.
            if (strategy.Split(',').Select(s => s.Trim()).Contains(feedId.ToString()))
                return MessageLevel.Warning;

            return MessageLevel.Debug;
        }

        /// <summary>
        /// Keys here look like "Diagnostics.FeedErrorLogging".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Diagnostics) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Diagnostics) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Extensions
    {
        [Description("The full path of the extensions library on the ProGet server.")]
        public static string? ExtensionsPath
        {
            get
            {
                // IsNullOrWhiteSpace means a whitespace-only stored path is ignored. On Linux the
                // fixed folder is used; elsewhere the result is an empty string, never null.
                var value = ReadValue();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
                if (OperatingSystem.IsLinux())
                    return "/var/proget/extensions";
                return string.Empty;
            }
            set => WriteValue(value);
        }

        [Description("Extensions in this path are included with the product and are used as a fallback when not available in the extensions library path.")]
        public static string? BuiltInExtensionsPath
        {
            get
            {
                // Same rule as ExtensionsPath, with a different fixed Linux folder.
                var value = ReadValue();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
                if (OperatingSystem.IsLinux())
                    return "/usr/local/proget/extensions";
                return string.Empty;
            }
            set => WriteValue(value);
        }

        [Description("URL of the ProGet universal feed that contains available extensions."), DefaultValue("https://proget.examplesoft.example/upack/Extensions/"), Undisclosed]
        public static string? UpdateFeedUrl
        {
            // The feed address appears both in the attribute and as the fallback; keep the two in
            // step.
            get => AH.CoalesceString(ReadValue(), "https://proget.examplesoft.example/upack/Extensions/");
            set => WriteValue(value);
        }

        [Description("Overrides the default extension cache location when using the new extension loader.")]
        public static string? CommonCachePath
        {
            // There is no fallback, so null comes back when nothing is stored.
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Extensions.ExtensionsPath".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Extensions) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Extensions) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Onboarding
    {
        /// <summary>
        /// Every flag in this section reads false until a value is stored, and each setter goes
        /// through this section's WriteValue.
        /// </summary>
        [Description("This will change the default display of the home page to show Examplesoft's getting started guide.")]
        public static bool HideGettingStartedOnHomePage { get => ReadValue<bool>() ?? false; set => WriteValue(value); }

        [Undisclosed]
        public static bool OnboardingComplete { get => ReadValue<bool>() ?? false; set => WriteValue(value); }

        [Undisclosed]
        public static bool HttpsAcknowledged { get => ReadValue<bool>() ?? false; set => WriteValue(value); }

        [Undisclosed]
        public static bool ShowProGet26VulnsNotice { get => ReadValue<bool>() ?? false; set => WriteValue(value); }

        /// <summary>
        /// Keys here look like "Onboarding.OnboardingComplete".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Onboarding) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Onboarding) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Service
    {
        [DefaultValue(15), Description("The number of minutes to wait for a feed replication check to receive and process the state of a replication source.")]
        public static int FeedReplicationExecuterTimeout
        {
            // The value is in minutes, per the description; the fallback of 15 matches the
            // attribute.
            get => ReadValue<int>() ?? 15;
            set => WriteValue(value);
        }

        [Description("When true, additional diagnostic information is written to feed replication logs. This can cause the log size to be considerably larger, so should only be enabled when directed by Examplesoft support.")]
        public static bool FeedReplicationVerboseLogging
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool HighAvailabilityMode
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool AutomaticallyDeleteStaleServerRecords
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(5)]
        public static int FailoverStaleTimer
        {
            // The raw stored integer is returned with no unit conversion; the fallback of 5
            // matches the attribute.
            get => ReadValue<int>() ?? 5;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(30)]
        public static int FailoverHeartbeat
        {
            // The fallback of 30 matches the attribute, and the value is returned as stored.
            get => ReadValue<int>() ?? 30;
            set => WriteValue(value);
        }

        [DefaultValue(50), Description("The chunk size (in MB) used to break apart larger files for more reliable transfer. The default is 50, and we do not recommend changing this.")]
        public static int FeedReplicationChunkSize
        {
            // The value is in megabytes, per the description; it is not range-checked here.
            get => ReadValue<int>() ?? 50;
            set => WriteValue(value);
        }

        [DefaultValue(-1), Description("The timeout period (in seconds) used when uploading or downloading. When this is exceeded, the entire replication job execution will fail, but will resume the next time the throttle passes. The default is -1 (indicating no timeout), and we do not recommend changing this.")]
        public static int FeedReplicationTransferTimeout
        {
            // The fallback of -1 matches the attribute, and other negative values are returned
            // unchanged.
            get => ReadValue<int>() ?? -1;
            set => WriteValue(value);
        }

        [Description("When this value is set, no content or deletes will be pulled/pushed during an outgoing replication. We do not recommend setting this value.")]
        public static bool FeedReplicationDryRun
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue("INEDOPROGETSVC")]
        public static string? Name
        {
            // The DefaultValue text and the fallback are the same literal written twice; change
            // both together.
            get => AH.CoalesceString(ReadValue(), "INEDOPROGETSVC");
            set => WriteValue(value);
        }

        [Description("When set, the service will terminate if FeedReplicationTransferTimeout is exceeded but the replication job will not cancel.")]
        public static bool CrashServiceOnReplicationTimeout
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool DisableApiAndJobs
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DatabaseBackupDirectory
        {
            // On Linux an unset value resolves to a fixed backups folder. On other systems the
            // getter returns null until a directory is stored.
            get => ReadValue() ?? (OperatingSystem.IsLinux() ? "/var/proget/backups" : null);
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Service.HighAvailabilityMode".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Service) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Service) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Smtp
    {
        [Undisclosed]
        public static string? FromAddress
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? FromName
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? Host
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(25)]
        public static int Port
        {
            // Port 25 is used when nothing is stored, matching the attribute.
            get => ReadValue<int>() ?? 25;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool SslEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? UserName
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? Password
        {
            get => ReadValue();
            // Returned as stored text; this getter does no decryption or masking.
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(15)]
        public static int Timeout
        {
            // The value is in seconds. CreateClient multiplies it by 1000 because
            // SmtpClient.Timeout is in milliseconds.
            get => ReadValue<int>() ?? 15;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? EmailBaseUrl
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// Both Host and FromAddress must hold non-whitespace text. Port and SSL have defaults, and
        /// credentials are optional in CreateClient, so they are not checked.
        /// </summary>
        public static bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(FromAddress);
        }

        /// <summary>
        /// Builds a new client on each call from the current settings; for example, a Timeout of 15
        /// becomes 15000 ms. SmtpClient is IDisposable, and the caller owns the returned instance.
        /// </summary>
        public static System.Net.Mail.SmtpClient CreateClient()
        {
            var client = new System.Net.Mail.SmtpClient(Host, Port)
            {
                DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
                Timeout = Timeout * 1000,
                EnableSsl = SslEnabled
            };

            var userName = UserName;
            // Credentials are attached only for a non-blank user name, and Password may be null.
            // Otherwise the client's credential setting is left as constructed.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                client.Credentials = new NetworkCredential(userName, Password);
            }

            return client;
        }

        /// <summary>
        /// Only From is filled in. MailAddress throws ArgumentNullException for a null FromAddress,
        /// ArgumentException for an empty one and FormatException for a malformed one, so
        /// IsConfigured should be true before calling this.
        /// </summary>
        public static System.Net.Mail.MailMessage CreateMessage()
        {
            return new System.Net.Mail.MailMessage
            {
                From = new System.Net.Mail.MailAddress(FromAddress, FromName)
            };
        }

        /// <summary>
        /// Keys here look like "Smtp.Port".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Smtp) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Smtp) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Saml
    {
        [Undisclosed]
        public static string? SSOEndpoint
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? Issuer
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string[] X509Certificates
        {
            // The text is split on commas without trimming, so stored "A, B" gives "A" and " B".
            // Unset or empty text gives an empty array.
            get => !string.IsNullOrEmpty(ReadValue()) ? (ReadValue() ?? "").Split(',') : [];
            // Null or empty arrays store null. Otherwise entries are joined with a bare comma, so
            // ["A","B"] becomes "A,B" and reads back unchanged. An entry containing a comma does
            // not survive the round trip.
            set => WriteValue(value is { Length: not 0 } ? string.Join(",", value) : null);
        }

        [Undisclosed]
        public static string? EmailAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? DisplayNameAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? GroupsAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool MapGroups
        {
            // Reads false until set.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Saml.Issuer".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Saml) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Saml) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Replication
    {
        [Undisclosed]
        public static DateTime LastSyncDate
        {
            // Returns DateTime.MinValue when ReadValue<DateTime>() gives null, so callers test for
            // that value rather than for null.
            get => ReadValue<DateTime>() ?? DateTime.MinValue;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? LastSyncStatus
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static int? LastExecutionId
        {
            get => ReadValue<int>();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static int VulnSyncState
        {
            // Reads 0 when nothing is returned. The integer is passed through without
            // interpretation.
            get => ReadValue<int>() ?? 0;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool VulnAssessmentReplicationEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool? IncomingReplication
        {
            // No default is applied, so null is returned when ReadValue<bool>() gives null, unlike
            // the non-nullable flags here.
            get => ReadValue<bool>();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool? PushChanges
        {
            get => ReadValue<bool>();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? RemoteUrl
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ApiKey
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool DryRun
        {
            get => ReadValue<bool>() ?? false;
            // Reads false until set.
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "Replication.RemoteUrl".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Replication) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Replication) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class WhiteLabel
    {
        /// <summary>
        /// Every member of this section returns its raw HTML or text exactly as stored, with no
        /// fallback and no encoding in this class.
        /// </summary>
        [Undisclosed]
        public static string? HomePageReplacementHtml
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? LoginPageAdditionalHtml
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ProductDescription
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? NavigationLinksHtml
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? AdditionalHeadHtml
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? AdditionalDarkModeHeadHtml
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? LogoUrl
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? LoginPageLogoUrl
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? HomePageTitle
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// Keys here look like "WhiteLabel.LogoUrl".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(WhiteLabel) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(WhiteLabel) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Licensing
    {
        [Undisclosed]
        public static string? Key
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? ActivationCode
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool EdgeNode
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? EdgeNodeName
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? EdgeNodeCategory
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? EdgeNodeSubcategory
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(true)]
        public static bool EnterpriseTrial
        {
            // Reads true until a value is stored, matching the attribute.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static DateTime? KeyAddedDate
        {
            // SetKey writes this key as DateTime.UtcNow in "O" format. Reading it back depends on
            // ReadValue<DateTime>() parsing that text.
            get => ReadValue<DateTime>();
            set => WriteValue(value);
        }

        /// <summary>
        /// Writes the new key, clears ActivationCode and stamps KeyAddedDate in one database
        /// transaction, together with deleting all recorded licensing violations. It bypasses
        /// WriteValue, so the values are committed by a single CommitTransaction and followed by a
        /// single invalidation instead of one per value.
        /// </summary>
        public static void SetKey(string key)
        {
            // The context is disposed when the using block ends, after the commit.
            using (var context = new Data.DB.Context())
            {
                context.BeginTransaction();
                // Keys are built the same way ReadValue builds them, for example "Licensing.Key",
                // so the properties above read what this method wrote.
                context.Configuration_SetValue(nameof(Licensing) + "." + nameof(Key), key);
                // An activation code stored for the previous key is overwritten with an empty
                // string, not null.
                context.Configuration_SetValue(nameof(Licensing) + "." + nameof(ActivationCode), string.Empty);
                // The round-trip "O" format keeps the UTC designator and fractional seconds.
                context.Configuration_SetValue(nameof(Licensing) + "." + nameof(KeyAddedDate), DateTime.UtcNow.ToString("O"));
                // The violations are deleted inside the same transaction, so they go only when the
                // new key is committed.
                context.ProGetLicensingViolations_DeleteAllViolations();
                context.CommitTransaction();
            }

            // Caches are cleared only after the commit, so any reload they trigger sees the
            // committed values. The configuration cache is cleared first, then the licensing
            // information cache.
            ProGetConfig.InvalidateCache();
            LicensingInformation.FlushCache();
        }

        /// <summary>
        /// Keys here look like "Licensing.EdgeNode".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Licensing) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Licensing) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    public static partial class Proxy
    {
        /// <summary>
        /// None of the setters in this section apply the proxy. EnsureConfigured must be called
        /// after a change before HttpClient and WebRequest use the new settings.
        /// </summary>
        [Undisclosed]
        public static bool Enabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool UseDefault
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static bool BypassOnLocal
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? Host
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed, DefaultValue(80)]
        public static int Port
        {
            // Port 80 is used when nothing is stored, matching the attribute.
            get => ReadValue<int>() ?? 80;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? UserName
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string? Password
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string[]? BypassUrls
        {
            // Uses the same comma-separated parsing and joining as Web's array helpers.
            get => ReadArray();
            set => WriteArray(value);
        }

        /// <summary>
        /// There are three outcomes: disabled gives direct connections; enabled with UseDefault
        /// gives the system proxy; otherwise a WebProxy is built from Host, Port, the credentials
        /// and the bypass settings. Each branch assigns both HttpClient.DefaultProxy and
        /// WebRequest.DefaultWebProxy. These are process-wide, so the most recent call applies to
        /// the whole process.
        /// </summary>
        public static void EnsureConfigured()
        {
            if (Enabled)
            {
                if (UseDefault)
                {
                    // GetSystemWebProxy is called separately for each static, so the two statics
                    // get separate instances.
                    HttpClient.DefaultProxy = WebRequest.GetSystemWebProxy();
                    WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                }
                else
                {
                    var proxy = new WebProxy
                    {
                        BypassProxyOnLocal = BypassOnLocal,
                        BypassList = BypassUrls ?? Array.Empty<string>(),
                        Address = new UriBuilder("http", Host, Port).Uri,
                        Credentials = new NetworkCredential(UserName, Password),
                    };

                    HttpClient.DefaultProxy = proxy;
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
            else
            {
                // Proxy settings are applied in multiple locations so that both HttpClient and WebRequest respect them.
                HttpClient.DefaultProxy = new WebProxy();
                // WebRequest gets null, meaning no proxy. HttpClient gets an empty WebProxy
                // instead because HttpClient.DefaultProxy throws ArgumentNullException on null.
                WebRequest.DefaultWebProxy = null;
            }
        }

        /// <summary>
        /// The parsing is the same as Web.ReadArray: trimmed, non-empty entries, or null when none
        /// remain.
        /// </summary>
        private static string[]? ReadArray([CallerMemberName] string? key = null)
        {
            var value = ReadValue(key);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var entries = value.Trim().Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (entries.Length == 0)
                return null;

            return entries;
        }
        /// <summary>
        /// Joins with ", " after trimming and dropping blanks; null or empty input passes null to
        /// WriteValue.
        /// </summary>
        private static void WriteArray(string[]? value, [CallerMemberName] string? key = null)
        {
            if (value is not { Length: > 0 })
            {
                WriteValue(null, key);
            }
            else
            {
                var str = string.Join(", ", value.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)));
                WriteValue(AH.NullIf(str, string.Empty), key);
            }
        }

        /// <summary>
        /// Keys here look like "Proxy.Host".
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return oi.GetValue(nameof(Proxy) + "." + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            oi.SetValue(nameof(Proxy) + "." + key, value);

            ProGetConfig.InvalidateCache();
        }
    }

    /// <summary>
    /// The member name alone is the key, with no section prefix; a member named Foo, for example,
    /// reads "Foo". Member names cannot contain a dot, so these keys never equal the dotted keys
    /// the nested sections use.
    /// </summary>
    private static string? ReadValue([CallerMemberName] string? key = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        return oi.GetValue(key);
    }
    /// <summary>
    /// Calls the class's own InvalidateCache after storing, so CacheInvalidated also fires for
    /// writes at this level.
    /// </summary>
    private static void WriteValue(string? value, [CallerMemberName] string? key = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        oi.SetValue(key, value);

        InvalidateCache();
    }
}

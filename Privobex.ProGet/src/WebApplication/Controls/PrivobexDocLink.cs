/*
 * Builds anchor controls that open documentation, website and security-lab pages in a new tab,
 * each with the same tracking query appended. Each of the three classes has one constructor that
 * turns a relative path into an absolute Href. Its static factories only fix a path and a default
 * link text before calling that constructor. Null content items are filtered out before they reach
 * the A base, so a factory can pass an unset content argument without producing an empty element.
 * Only the docs class splits off a '#' fragment; the other two also accept paths that are already
 * absolute.
 */
using System;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

// cspell:ignore Conan cargo pypi StorageArea utm

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Privobex Docs Links - New docs must be created in Privobex Docs (Sept 2025)
/// </summary>
public class PrivobexDocsLink : A
{
    /// <summary>
    /// Tracking query appended to every docs Href. The website and security-lab classes each
    /// declare an identical copy, so changing the campaign values means editing all three
    /// constants.
    /// </summary>
    private const string utm_bits = "utm_source=proget&utm_medium=product&utm_campaign=proget26";
    /// <summary>
    /// The content array is filtered for nulls before the A base receives it. Then text, when
    /// non-null, is assigned to InnerText. A null relativeDocsPath throws at the Split call.
    /// </summary>
    public PrivobexDocsLink(string relativeDocsPath, string? text, params object?[] content) 
        : base(content.Where(c => c != null)) // If not filtered out, results in a null <a> tag.
    {

        // cspell:ignore STORAGE

var docArray = relativeDocsPath.Split("#", 2, StringSplitOptions.None);

        // Opens the page in a new tab or window instead of replacing the current page.
        this.Target = "_blank";
        // A query must come before a fragment, so only the part before the first '#' goes into the
        // path. Because Split is given a count of 2, any later '#' stays inside the fragment.
        // Example: "x/y#z" gives the docs base, then "x/y?", then the tracking query, then "#z". A
        // path without '#' gives a one-element array and no fragment.
        this.Href = $"https://docs.vendor.example/docs/{docArray[0]}?{utm_bits}";
        // True only when the path contained a '#'. A path ending in '#' gives an empty second
        // part, so the Href ends in a bare '#'.
        if (docArray.Length > 1)
        {
            this.Href = this.Href + "#" + docArray[1];
        }

        // Null text leaves InnerText unset, which lets callers supply the link body through
        // content alone.
        if (text != null)
            this.InnerText = text;
    }

    /// <summary>
    /// Every factory below takes a default link text and one optional content object. Passing that
    /// object to the params parameter wraps it in a one-element array, and a null value is then
    /// dropped by the constructor's filter. The path is fixed per factory and never validated.
    /// </summary>
    public static PrivobexDocsLink VulnerabilityScanningAndBlocking(string text = "Vulnerability Scanning and Blocking", object? content = null) => new PrivobexDocsLink("proget/compliance/vulnerabilities", text, content);
    public static PrivobexDocsLink ServiceMessenger(string text = "Service Messenger", object? content = null) => new PrivobexDocsLink("proget/installation/installation-guide/service-messenger", text, content);
    public static PrivobexDocsLink LinuxDocker(string text = "Linux installation guide", object? content = null) => new PrivobexDocsLink("proget/installation/installation-guide/linux-docker", text, content);
    public static PrivobexDocsLink DockerSemanticVersioning(string text = "Container Versioning", object? content = null) => new PrivobexDocsLink("proget/docker/semantic-versioning", text, content);
    public static PrivobexDocsLink SymbolServer(string text = "Symbol and Source Server", object? content = null) => new PrivobexDocsLink("proget/feeds/nuget/symbol-and-source-server", text, content);
    /// <summary>
    /// Paths under other top-level sections, like this one, are handled exactly like product paths;
    /// only the segment text differs.
    /// </summary>
    public static PrivobexDocsLink Ceip(string text = "Customer Experience Improvement Program (CEIP)", object? content = null) => new PrivobexDocsLink("various/ceip/overview", text, content);
    public static PrivobexDocsLink FeedReplication(string text = "Feed Replication", object? content = null) => new PrivobexDocsLink("proget/advanced/feed-replication", text, content);

    /// <summary> Docs for the Feed tab</summary>
    public static PrivobexDocsLink Feeds(string text = "Feeds", object? content = null) => new PrivobexDocsLink("proget-feeds-feed-overview", text, content);
    /// <summary>
    /// Slash-separated paths and flat hyphenated ones, such as those used by ApiKeys and Feeds, are
    /// both appended to the docs base unchanged.
    /// </summary>
    public static PrivobexDocsLink Connectors(string text = "Connectors", object? content = null) => new PrivobexDocsLink("proget/core-concepts/connectors", text, content);
    public static PrivobexDocsLink ApiKeys(string text = "API Keys", object? content = null) => new PrivobexDocsLink("proget-administration-security-api-keys", text, content);
    /// <summary>
    /// Splits into the page "proget/core-concepts/connectors" and the fragment "connector-filters".
    /// The query goes between them.
    /// </summary>
    public static PrivobexDocsLink ConnectorFilters(string text = "Connector Filters", object? content = null) => new PrivobexDocsLink("proget/core-concepts/connectors#connector-filters", text, content);
    public static PrivobexDocsLink ConnectorCaching(string text = "Connector Caching", object? content = null) => new PrivobexDocsLink("proget/core-concepts/connectors#connector-caching", text, content);
    /// <summary>
    /// ConnectorCaching and SelfConnectors share this page with ConnectorFilters and differ only in
    /// fragment and default text.
    /// </summary>
    public static PrivobexDocsLink SelfConnectors(string text = "Self Connectors", object? content = null) => new PrivobexDocsLink("proget/core-concepts/connectors#self-connectors", text, content);

    public static PrivobexDocsLink NotifiersAndWebhooks(string text = "Notifiers & Webhooks", object? content = null) => new PrivobexDocsLink("proget/advanced/webhooks", text, content);
    /// <summary>
    /// Uses a flat hyphenated path, unlike NotifiersAndWebhooks above, even though both cover
    /// webhooks.
    /// </summary>
    public static PrivobexDocsLink NotifiersAndWebhooksCustom(string text = "Customizing Content & Webhooks", object? content = null) => new PrivobexDocsLink("proget-notifications-custom-webhook", text, content);

    //admin
    public static PrivobexDocsLink RetentionRules(string text = "Retention Rules", object? content = null) => new PrivobexDocsLink("proget/administration/retention-rules", text, content);
    /// <summary>
    /// Like the other admin factories, this passes through the shared constructor, so it also gets
    /// the tracking query and opens in a new tab.
    /// </summary>
    public static PrivobexDocsLink SecurityAndAccess(string text = "Security and Access Controls", object? content = null) => new PrivobexDocsLink("proget/administration/security", text, content);
    public static PrivobexDocsLink SecurityCustomTasks(string text = "Creating and Customizing Tasks", object? content = null) => new PrivobexDocsLink("proget-administration-security-creating-tasks", text, content);
    public static PrivobexDocsLink CloudStorage(string text = "Cloud Package Stores", object? content = null) => new PrivobexDocsLink("proget/advanced/cloud-storage", text, content);
    public static PrivobexDocsLink ServiceAdministration(string text = "Service Administration", object? content = null) => new PrivobexDocsLink("proget/administration/service", text, content);
    /// <summary>
    /// The unusual spacing in "object ? content" still declares the same nullable object parameter
    /// as the other factories.
    /// </summary>
    public static PrivobexDocsLink HighAvailability(string text = "High Availability", object ? content  = null) => new PrivobexDocsLink("proget/installation/load-balancing-and-automatic-failover", text, content);
    public static PrivobexDocsLink PackagePromotion(string text = "Package Promotion Availability", object? content = null) => new PrivobexDocsLink("proget/advanced/package-promotion", text, content);
    public static PrivobexDocsLink Repackage(string text = "Repackaging", object? content = null) => new PrivobexDocsLink("proget/advanced/repackaging", text, content);
    public static PrivobexDocsLink PackageStatistics(string text = "Package Statistics", object? content = null) => new PrivobexDocsLink("proget/packages/package-statistics", text, content);
    public static PrivobexDocsLink PackageUsage(string text = "Package Usage", object? content = null) => new PrivobexDocsLink("proget/packages/package-scanners", text, content);
    public static PrivobexDocsLink PackageConsumers(string text = "Package Consumers", object? content = null) => new PrivobexDocsLink("proget/packages/package-consumers", text, content);
    public static PrivobexDocsLink PackageDeployment(string text = "Package Deployment", object? content = null) => new PrivobexDocsLink("proget/packages/package-deployment", text, content);
    public static PrivobexDocsLink LicenseDetectionAndBlocking(string text = "License Detection and Blocking", object? content = null) => new PrivobexDocsLink("proget/compliance/license-detection", text, content);
    /// <summary>
    /// Points into the docker section rather than packages, although it sits with the
    /// package-related links.
    /// </summary>
    public static PrivobexDocsLink PackageContainerScanning(string text = "Container Usage Scanning", object? content = null) => new PrivobexDocsLink("proget/docker/container-scanners", text, content);

    //server config
    public static PrivobexDocsLink LicenseActivation(string text = "License Activation", object? content = null) => new PrivobexDocsLink("various/licensing/activation#activating", text, content);
    /// <summary>
    /// Flat path form. Only the part before any '#' is used as the page, and this path has none.
    /// </summary>
    public static PrivobexDocsLink ActiveDirectory(string text = "Active Directory", object? content = null) => new PrivobexDocsLink("installation-security-ldap-active-directory", text, content);
    public static PrivobexDocsLink IntegratedWindowsAuthentication(string text = "Integrated Windows Authentication", object? content = null) => new PrivobexDocsLink("various/ldap/integrated-authentication", text, content);
    public static PrivobexDocsLink AdvancedLdap(string text = "Advanced LDAP Configuration", object? content = null) => new PrivobexDocsLink("various/ldap/advanced", text, content);
    /// <summary>
    /// Fragment example: page "proget/core-concepts/feeds", fragment "drop".
    /// </summary>
    public static PrivobexDocsLink DropPath(string text = "Drop Path & Bulk Package Importing", object? content = null) => new PrivobexDocsLink("proget/core-concepts/feeds#drop", text, content);
    /// <summary>
    /// TaskRunners and ScheduledJobs open the same service administration page at different
    /// fragments.
    /// </summary>
    public static PrivobexDocsLink TaskRunners(string text = "Task Runners", object? content = null) => new PrivobexDocsLink("proget/administration/service#task-runners", text, content);
    public static PrivobexDocsLink ScheduledJobs(string text = "Scheduled Jobs", object? content = null) => new PrivobexDocsLink("proget/administration/service#scheduled-jobs", text, content);
    public static PrivobexDocsLink HttpsOnWindows(string text = "HTTPS Support on Windows", object? content = null) => new PrivobexDocsLink("installation-windows-https-support", text, content);
    public static PrivobexDocsLink BackupAndRestore(string text = "Backup & Restore", object? content = null) => new PrivobexDocsLink("installation/backing-up-restoring", text, content);
    /// <summary>
    /// Returned by DocsUrl for FeedType.Asset, using this default text.
    /// </summary>
    public static PrivobexDocsLink Assets(string text = "Assets Directory", object? content = null) => new PrivobexDocsLink("proget-advanced-assets", text, content);

    //Feed general
    public static PrivobexDocsLink NuGet(string text = "NuGet Feed", object? content = null) => new PrivobexDocsLink("proget-feeds-nuget", text, content);
    /// <summary>
    /// Bower, like most feed factories here, is reached through DocsUrl with its default text.
    /// </summary>
    public static PrivobexDocsLink Bower(string text = "Bower Feed", object? content = null) => new PrivobexDocsLink("proget-feeds-bower", text, content);
    public static PrivobexDocsLink PowerShell(string text = "PowerShell Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/powershell", text, content);
    public static PrivobexDocsLink RubyGems(string text = "Ruby Gems Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/rubygem", text, content);
    public static PrivobexDocsLink VisualStudioExtension(string text = "Visual Studio Extension (.vsix) Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/vsix", text, content);
    /// <summary>
    /// DocsUrl returns this link for both FeedType.Maven and FeedType.Maven2.
    /// </summary>
    public static PrivobexDocsLink Maven(string text = "Maven Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/maven", text, content);
    /// <summary>
    /// The page part keeps its trailing slash, so the Href becomes "proget/feeds/maven/" plus the
    /// query, then "#maven-classic-feed-types".
    /// </summary>
    public static PrivobexDocsLink MavenLegacyFeeds(string text = "Maven (Legacy) Feed Types", object? content = null) => new PrivobexDocsLink("proget/feeds/maven/#maven-classic-feed-types", text, content);
    public static PrivobexDocsLink Npm(string text = "npm Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/npm", text, content);
    public static PrivobexDocsLink Chocolatey(string text = "Chocolatey Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/chocolatey", text, content);
    public static PrivobexDocsLink Debian(string text = "Debian Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/debian", text, content);
    public static PrivobexDocsLink Helm(string text = "Helm Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/helm", text, content);
    /// <summary>
    /// Same page as Helm, with the "values-yaml" fragment added after the query.
    /// </summary>
    public static PrivobexDocsLink HelmContainerImages(string text = "Container Images & Values.yaml", object? content = null) => new PrivobexDocsLink("proget/feeds/helm#values-yaml", text, content);
    public static PrivobexDocsLink PyPI(string text = "PyPI Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/pypi", text, content);
    public static PrivobexDocsLink Rpm(string text = "RPM Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/rpm", text, content);
    public static PrivobexDocsLink Cargo(string text = "Cargo Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/cargo", text, content);
    public static PrivobexDocsLink Composer(string text = "Composer Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/composer", text, content);
    /// <summary>
    /// DocsUrl has no arm that calls this factory; only direct callers reach it.
    /// </summary>
    public static PrivobexDocsLink Conan(string text = "Conan Feed", object? content = null) => new PrivobexDocsLink("proget/feeds/conan", text, content);
    /// <summary>
    /// DocsUrl uses this for FeedType.Docker, even though the default text says registry rather
    /// than feed.
    /// </summary>
    public static PrivobexDocsLink Docker(string text = "Docker Registry", object? content = null) => new PrivobexDocsLink("proget-docker-private-registries", text, content);
    /// <summary>
    /// DocsUrl returns this for FeedType.Universal.
    /// </summary>
    public static PrivobexDocsLink UPack(string text = "UPack Feed", object? content = null) => new PrivobexDocsLink("upack-overview", text, content);
    public static PrivobexDocsLink UPackCli(string text = "UPack CLI", object? content = null) => new PrivobexDocsLink("upack/tools-and-libraries/upack-cli", text, content);
    public static PrivobexDocsLink UPackLib(string text = "UPackLib.NET", object? content = null) => new PrivobexDocsLink("upack/tools-and-libraries/upacklib-net", text, content);
    public static PrivobexDocsLink VPack(string text = "Virtual Package", object? content = null) => new PrivobexDocsLink("upack/virtual-packages/what-is", text, content);
    /// <summary>
    /// Same path as Feeds; only the default text differs. DocsUrl falls back to this for any feed
    /// type it does not list.
    /// </summary>
    public static PrivobexDocsLink Feed(string text = "Feed", object? content = null) => new PrivobexDocsLink("proget-feeds-feed-overview", text, content);
    public static PrivobexDocsLink ExtendingProGet(string text = "Extending ProGet", object? content = null) => new PrivobexDocsLink("proget/administration/extensions", text, content);

    /// <summary>
    /// Same page as ExtendingProGet, but takes no content argument, so the params array is empty
    /// and nothing is filtered.
    /// </summary>
    public static PrivobexDocsLink Extensions(string text = "Extending ProGet") => new PrivobexDocsLink("proget/administration/extensions", text);


    /// <summary>
    /// Returns a plain A rather than a docs link, so no docs base is prefixed. The absolute address
    /// already carries the tracking query, and Target is set in the object initializer.
    /// </summary>
    public static A PrivobexForums(string text = "Privobex Forums", object? content = null)
        => new A($"https://forums.vendor.example/?{utm_bits}", text) { Target = "_blank" };
    /// <summary>
    /// Built the same way as PrivobexForums: an absolute address with the query already appended,
    /// opened in a new tab.
    /// </summary>
    public static A SupportOptions(string text = "Support Options", object? content = null)
        => new A($"https://vendor.example/support?{utm_bits}", text) { Target = "_blank" };

    //single sign on
    public static PrivobexDocsLink Saml(string text = "SAML & Single Sign-on", object? content = null) => new PrivobexDocsLink("various/saml/overview", text, content);
    /// <summary>
    /// Flat path form. Saml above uses the slash-separated form for the same topic area.
    /// </summary>
    public static PrivobexDocsLink AzureAdSaml(string text = "Entra ID (Azure AD) Single Sign-on", object? content = null) => new PrivobexDocsLink("various-saml-azure-ad", text, content);
    public static PrivobexDocsLink PingIdSaml(string text = "PingID Single Sign-on", object? content = null) => new PrivobexDocsLink("various-saml-ping-id", text, content);

    public static PrivobexDocsLink Localization(string text = "Localization", object? content = null) => new PrivobexDocsLink("proget/administration/localization", text, content);

    public static PrivobexDocsLink ScaOverview(string text = "Software Composition Analysis", object? content = null) => new PrivobexDocsLink("proget-sca", text, content);
    public static PrivobexDocsLink ScaSbomCiCd(string text = "SCA and Continuous Integration (CI)", object? content = null) => new PrivobexDocsLink("proget-sca-ci", text, content);
    public static PrivobexDocsLink ScaReleaseAnalysisAndIssues(string text = "SCA Release Analysis & Issues", object? content = null) => new PrivobexDocsLink("proget-sca-release-issues", text, content);
    public static PrivobexDocsLink FeedUsageInstructions(string text = "Customizing Usage/Installation Instructions", object? content = null) => new PrivobexDocsLink("proget-usage-instructions", text, content);
    public static PrivobexDocsLink WhiteLabel(string text = "White Labeling", object? content = null) => new PrivobexDocsLink("proget-administration-whitelabel", text, content);
    /// <summary>
    /// Only the first '#' splits the path, so "quirky-version-numbers" becomes the fragment after
    /// the query.
    /// </summary>
    public static PrivobexDocsLink QuirkyNuGetVersion(string text = "Quirky Version Numbers", object? content = null) => new PrivobexDocsLink("proget-feeds-nuget-semver2-and-legacy-versioning#quirky-version-numbers", text, content);
    public static PrivobexDocsLink MigrateAzureToProGet(string text = "Migrate from Azure DevOps to ProGet", object? content = null) => new PrivobexDocsLink("proget-azure-devops-feed-migration", text, content);
    public static PrivobexDocsLink MigrateJFrogToProGet(string text = "Migrate from Jfrog Artifactory to ProGet", object? content = null) => new PrivobexDocsLink("proget-jfrog-artifactory-feed-migration", text, content);
    public static PrivobexDocsLink Policies(string text = "Package Policies", object? content = null) => new PrivobexDocsLink("proget-sca-policies", text, content);
    public static PrivobexDocsLink SqlServerRequiredPermissions(string text = "Required Database Permissions", object? content = null) => new PrivobexDocsLink("installation/sql-server#required-database-permissions", text, content);
    public static PrivobexDocsLink OssMetadataCache(string text = "OSS Metadata Updating & Caching", object? content = null) => new PrivobexDocsLink("proget/sca/policies#oss-metadata-updating-caching", text, content);
    /// <summary>
    /// The '.' in the fragment is kept as written. Only '#' is treated specially by the
    /// constructor.
    /// </summary>
    public static PrivobexDocsLink MavenSettingsXml(string text = "Maven settings.xml", object? content = null) => new PrivobexDocsLink("proget/feeds/maven#locate-your-settings.xml-file", text, content);

    /// <summary>
    /// Lower-case factory names are used as they stand. Callers refer to them exactly as pgutil and
    /// pgutilPackageUpload.
    /// </summary>
    public static PrivobexDocsLink pgutil(string text = "pgutil", object? content = null) => new PrivobexDocsLink("proget/reference-api/proget-pgutil", text, content);
    public static PrivobexDocsLink pgutilPackageUpload(string text = "pgutil Upload Package", object? content = null) => new PrivobexDocsLink("proget/reference-api/proget-api-packages/proget-api-packages-upload", text, content);

    /// <summary>
    /// The path is passed through as written, whatever the factory's name suggests.
    /// </summary>
    public static PrivobexDocsLink UpgradeNotes2026(string text = "ProGet 2026 Upgrade Notes", object? content = null) => new PrivobexDocsLink("proget-upgrade-2025", text, content);


    #region To be replaced with docs site links

    /// <summary>
    /// Internal, like the other factories in this region, so only code in this assembly can call
    /// it.
    /// </summary>
    internal static PrivobexDocsLink ConfigurationFile(string text = "Installation Configuration documentation", object? content = null)
        => new PrivobexDocsLink("installation/configuration-files", text, content);

    /// <summary>
    /// Page "installation/sql-server" with fragment "enhanced-database-monitoring".
    /// </summary>
    internal static PrivobexDocsLink DatabaseMonitoringAndMaintenance(string text = "Database Monitoring and Maintenance", object? content = null)
        => new PrivobexDocsLink("installation/sql-server#enhanced-database-monitoring", text, content);

    /// <summary>
    /// Built like every other docs factory: the page part, then the query, then the fragment.
    /// </summary>
    internal static PrivobexDocsLink SystemReplication(string text = "System Replication", object? content = null) 
        => new PrivobexDocsLink("proget/ad/sql-server#enhanced-database-monitoring", text, content);

    #endregion

    /// <summary>
    /// Internal and outside the region above, but otherwise an ordinary docs factory.
    /// </summary>
    internal static PrivobexDocsLink HttpRequestLogging(string text = "HTTP Request Logging", object? content = null)
        => new PrivobexDocsLink("installation/logging/http-request-logging", text, content);


}

/// <summary>
/// Vendor website links
/// </summary>
public class PrivobexDotComLinks : A
{
    /// <summary>
    /// Same tracking query as the docs class, kept as a separate private constant.
    /// </summary>
    private const string utm_bits = "utm_source=proget&utm_medium=product&utm_campaign=proget26";

    /// <summary>
    /// Unlike the docs constructor, this does not split off a '#' fragment; the whole path comes
    /// before the query.
    /// </summary>
    public PrivobexDotComLinks(string relativeDocsPath, string text, params object?[] content)
   : base(content.Where(c => c != null)) 
    {
        // A path containing "://" is treated as absolute and used without a base. For example,
        // "support/kb/1800" gets the website base first, while an absolute address keeps its own
        // scheme and host.
        var prefix = relativeDocsPath.Contains("://") ? "" : "https://vendor.example/";
        this.Href = $"{prefix}{relativeDocsPath}?{utm_bits}";
        this.Target = "_blank";


        // text is declared non-nullable but is still checked, so a null passed in anyway leaves
        // InnerText unset.
        if (text != null)
            this.InnerText = text;


    }

    #region Marketing 

    /// <summary>
    /// Passes an absolute address ending in '/', so the query follows directly as "/?" plus the
    /// tracking parameters.
    /// </summary>
    public static PrivobexDotComLinks FreeTrialAtMyPrivobex(string text = "request a trial license at my.vendor.example", object? content = null) => 
        new PrivobexDotComLinks("https://my.vendor.example/", text, content);

    public static PrivobexDotComLinks EnterpriseTrial(string text = "inquire about an enterprise trial", object? content = null) => 
        new PrivobexDotComLinks("proget/enterprise", text, content);

    /// <summary>
    /// CiCdBook and ProGetBook share the same default text, so callers can tell them apart only by
    /// the path each one fixes.
    /// </summary>
    public static PrivobexDotComLinks CiCdBook(string text = "free eBook", object? content = null) => 
        new PrivobexDotComLinks("support/resources/win-at-cicd-download", text,  content);
    public static PrivobexDotComLinks ProGetBook(string text = "free eBook", object? content = null) => 
        new PrivobexDotComLinks("support/resources/continuously-scale-and-deliver-download", text, content);

    

    #endregion

    #region Vendor website docs

    /// <summary>
    /// Relative path, so the website base is prefixed before the query is appended.
    /// </summary>
    public static PrivobexDotComLinks NuGetTutorial(string text = "Getting Started with NuGet Feeds in ProGet and Visual Studio Tutorial", object? content = null) =>     
        new PrivobexDotComLinks("support/tutorials/proget/getting-started-with-nuget-feeds-in-proget-and-visual-studio", text, content);

    public static PrivobexDotComLinks HelpatPrivobex(string text = "Help at vendor.example", object? content = null) =>   
        new PrivobexDotComLinks("support", text, content);

    public static PrivobexDotComLinks VulnerabilitySourceTutorial(string text = "Configuring a Vulnerability Source Tutorial", object? content = null) =>   
        new PrivobexDotComLinks("support/tutorials/proget/configuring-a-vulnerability-source", text, content);

    /// <summary>
    /// The KB number appears both in the default text and as the last path segment.
    /// </summary>
    public static PrivobexDotComLinks NuGetDeprecationKb1800(string text = "KB#1800 Problems With My NuGet.org Connectors", object? content = null) => 
        new PrivobexDotComLinks("support/kb/1800", text, content);

    public static PrivobexDotComLinks LicenseSelfServiceKb1810(string text = "KB#1810 MyPrivobex: Self-Service Licensing and Renewal Guide", object? content = null) => 
        new PrivobexDotComLinks("support/kb/1810", text, content);

    /// <summary>
    /// Like every website factory, this gets the query appended and opens in a new tab.
    /// </summary>
    public static PrivobexDotComLinks IsvEdition(string text = "ProGet ISV Edition", object? content = null) =>
        new PrivobexDotComLinks("proget/isv", text, content);
    #endregion
}

/// <summary>
/// Security Lab links
/// </summary>
public class PrivobexSecurityLabsLinks : A
{
    /// <summary>
    /// A third identical copy of the tracking query, private to the security-lab links.
    /// </summary>
    private const string utm_bits = "utm_source=proget&utm_medium=product&utm_campaign=proget26";

    public PrivobexSecurityLabsLinks(string relativeDocsPath, string text, params object?[] content)
   : base(content.Where(c => c != null))
    {
        // Same absolute-or-relative rule as the website links, but relative paths get the
        // security-lab base.
        var prefix = relativeDocsPath.Contains("://") ? "" : "https://security.vendor.example/";
        this.Href = $"{prefix}{relativeDocsPath}?{utm_bits}";
        this.Target = "_blank";


        if (text != null)
            this.InnerText = text;


    }

    /// <summary>
    /// The identifier is appended to the path as given. It is also the link text unless
    /// overrideText is supplied.
    /// </summary>
    public static PrivobexSecurityLabsLinks PgvdVulnerability(string pgvdIdText, string? overrideText=null) => new PrivobexSecurityLabsLinks("vulnerability/details/" + pgvdIdText, overrideText??pgvdIdText);
    /// <summary>
    /// An empty path yields the security-lab base followed directly by '?' and the tracking query.
    /// </summary>
    public static PrivobexSecurityLabsLinks Home(string text = "Privobex Security Labs") => new PrivobexSecurityLabsLinks("", text);

}

/*
 * Routes request paths of the web application to handler factories through two overrides of
 * PageFreeHandler2. One override builds a case-insensitive table keyed by whole paths. That table
 * covers administration pages, per-format package pages, feed and project pages, and plain API
 * handlers. It also holds four AlternateHandlerFactory entries, each pairing an older path with a
 * RedirectType and a path that is itself a key in the same table. The other override returns an
 * array of regex-based factories for paths with variable segments, such as feed names, Debian
 * distributions or symbol hashes. Both methods are expression-bodied, so each call builds a fresh
 * collection.
 */
using Privobex.ProGet.WebApplication.FeedEndpoints.Terraform;
using Privobex.ProGet.WebApplication.FeedEndpoints.Universal;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Assessments;
using Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.ProGet.WebApplication.Pages.Administration.Credentials;
using Privobex.ProGet.WebApplication.Pages.Administration.Database;
using Privobex.ProGet.WebApplication.Pages.Administration.Database.Migration;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Administration.EventLog;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Maven2Properties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.RubyGemsProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.UniversalProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.Localization;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;
using Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Pages.Administration.Projects;
using Privobex.ProGet.WebApplication.Pages.Administration.RMetadata;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Administration.Security;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.External;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.Users;
using Privobex.ProGet.WebApplication.Pages.Administration.WebServer;
using Privobex.ProGet.WebApplication.Pages.Apk.Feeds;
using Privobex.ProGet.WebApplication.Pages.Apk.Packages;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Cargo.Packages;
using Privobex.ProGet.WebApplication.Pages.Composer.Packages;
using Privobex.ProGet.WebApplication.Pages.Conan.Packages;
using Privobex.ProGet.WebApplication.Pages.Conda.Packages;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Cran.Packages;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian.Packages;
using Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian2.Packages;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Errors;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Pages.Helm.Charts;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Npm.Packages;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects.Builds;
using Privobex.ProGet.WebApplication.Pages.Pub.Packages;
using Privobex.ProGet.WebApplication.Pages.Pypi.Packages;
using Privobex.ProGet.WebApplication.Pages.Reference;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Pages.Rpm.Packages;
using Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Pages.Swift.Packages;
using Privobex.ProGet.WebApplication.Pages.Terraform.Modules;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Pages.Users;
using Privobex.ProGet.WebApplication.Pages.Violations;
using Privobex.ProGet.WebApplication.Pages.Vsix.Packages;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.ApiKeys;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Licenses;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackageDeployment;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackagePromotion;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Repackaging;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Settings;
using Privobex.ProGet.WebApplication.SimpleHandlers.Debian;
using Privobex.ProGet.WebApplication.SimpleHandlers.Debug;
using Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;
using Privobex.ProGet.WebApplication.SimpleHandlers.Saml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Declares no fields, so it carries no state between calls, and everything it adds comes from the
/// two overrides below. Several page classes share short names across namespaces. Examples are
/// ConfigureVersioningPage under AssetProperties and DockerProperties, PushViaCurlPage under Apk,
/// Conda, Debian2, Rpm and Universal, and UploadPackagePage under NuGet, Universal and Vsix. Those
/// entries are written with namespace-qualified names. An unqualified reference to such a name
/// would be ambiguous, given the using directives above, and would not compile.
/// </summary>
internal sealed class ProGetPageFreeHandler : PageFreeHandler2
{
    /// <summary>
    /// The indexer form of the collection initializer assigns rather than adds. A repeated key
    /// therefore replaces the earlier factory instead of throwing, and under OrdinalIgnoreCase that
    /// includes a key differing only in letter case. Keys match whole strings, so "/upack" and
    /// "/upack/", and "/nuget" and "/nuget/", are separate entries with the same handler type. One
    /// handler may serve several paths, as ListLocalPackagesPage does for "/packages" and
    /// "/packages/unlicensed". Each redirect target, such as "/administration/logs" for
    /// "/administration/error-log", is also a key here, so renaming a target key means updating the
    /// entry pointing at it.
    /// </summary>
    protected override Dictionary<string, HandlerFactory> GetSimpleHandlers() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["/.well-known/terraform.json"] = new HandlerFactory<TerraformFeedHandler.TerraformServiceDiscoveryHandler>(),
        ["/upack"] = new HandlerFactory<UPackFeedListHandler>(),
        ["/administration"] = new HandlerFactory<AdministrationOverviewPage>(),
        ["/administration/advanced-settings"] = new HandlerFactory<AdvancedSettingsPage>(),
        ["/administration/api-keys/access-logs/details"] = new HandlerFactory<ApiKeyLogDetailsPage>(),
        ["/administration/api-keys/access-logs"] = new HandlerFactory<ApiKeyLogsPage>(),
        ["/administration/api-keys/config-security"] = new HandlerFactory<ConfigureAPIAccessPage>(),
        ["/administration/api-keys/delete"] = new HandlerFactory<DeleteApiKeyPage>(),
        ["/administration/api-keys/edit"] = new HandlerFactory<EditApiKeyPage>(),
        ["/administration/api-keys/display"] = new HandlerFactory<EditApiKeyPage.DisplayApiKeyPage>(),
        ["/administration/api-keys"] = new HandlerFactory<ListApiKeysPage>(),
        ["/administration/licensing/rate-limit/reset"] = new HandlerFactory<ResetApiLimitPage>(),
        ["/administration/assessment-types/delete"] = new HandlerFactory<DeleteAssessmentTypePage>(),
        ["/administration/assessment-types/edit"] = new HandlerFactory<EditAssessmentTypePage>(),
        ["/administration/assessment-types"] = new HandlerFactory<ListAssessmentTypesPage>(),
        ["/administration/cluster/add-node"] = new HandlerFactory<AddManualNode>(),
        ["/administration/cluster"] = new HandlerFactory<ClusterManagementPage>(),
        ["/administration/cluster/uninclused-service"] = new HandlerFactory<ClusterManagementPage.UnavailableServiceInfoPage>(),
        ["/administration/cluster/configure"] = new HandlerFactory<ConfigureClusterPage>(),
        ["/administration/cluster/configure-failover"] = new HandlerFactory<ConfigureFailOver>(),
        ["/administration/cluster/configure-node-messenger-endpoint"] = new HandlerFactory<ConfigureNodeMessengerEndpointPage>(),
        ["/administration/announcement-banner"] = new HandlerFactory<ConfigureAnnouncementBannerPage>(),
        ["/administration/credentials"] = new HandlerFactory<CredentialsOverviewPage>(),
        ["/administration/credentials/delete"] = new HandlerFactory<DeleteCredentialPage>(),
        ["/administration/credentials/edit"] = new HandlerFactory<EditCredentialPage>(),
        ["/secure-credentials/view"] = new HandlerFactory<ViewSecureCredentialsPage>(),
        ["/administration/database/dbo"] = new HandlerFactory<ConfigureSqlServerDboPage>(),
        ["/administration/database"] = new HandlerFactory<DatabaseOverviewPage>(),
        ["/administration/database-uninclused"] = new HandlerFactory<DatabaseUnavailablePage>(),
        ["/administration/database/initialize-embedded"] = new HandlerFactory<InitializeEmbeddedDatabasePage>(),
        ["/administration/database/migrate-to-postgres"] = new HandlerFactory<MigrateToPostgresPage>(),
        ["/administration/database/revert-to-sqlserver"] = new HandlerFactory<RevertMigrationPage>(),
        ["/administration/info"] = new HandlerFactory<SoftwareInfoPage>(),
        ["/administration/database/update-statistics"] = new HandlerFactory<UpdateStatisticsPage>(),
        ["/administration/log-collection"] = new HandlerFactory<ConfigureLogCollectionPage>(),
        ["/administration/logs"] = new HandlerFactory<DiagnosticCenterPage>(),
        ["/administration/fake-error"] = new HandlerFactory<DiagnosticCenterPage.FakeErrorPage>(),
        ["/administration/error-log/entry"] = new HandlerFactory<ViewLogMessagePage>(),
        ["/administration/event-log/event"] = new HandlerFactory<EventDetailsPage>(),
        ["/administration/event-log"] = new HandlerFactory<EventLogPage>(),
        ["/administration/extensions/delete"] = new HandlerFactory<DeleteExtensionPage>(),
        ["/administration/extensions/extension"] = new HandlerFactory<ExtensionDetailsPage>(),
        ["/administration/extensions"] = new HandlerFactory<ExtensionsOverviewPage>(),
        ["/administration/extensions/install"] = new HandlerFactory<InstallExtensionsPage>(),
        ["/administration/extensions/install/status"] = new HandlerFactory<InstallExtensionsStatusPage>(),
        ["/administrations/feeds/feed-groups/edit"] = new HandlerFactory<CreateOrEditFeedGroupPage>(),
        ["/administrations/feeds/feed-groups/delete"] = new HandlerFactory<DeleteFeedGroupPage>(),
        ["/administrations/feeds/feed-groups"] = new HandlerFactory<ManageFeedGroupsPage>(),
        ["/administration/feeds/add-package-container-scanner"] = new HandlerFactory<AddFeedPackageContainerScannerPage>(),
        ["/administration/feeds/asset/configure-versioning"] = new HandlerFactory<Pages.Administration.Feeds.Management.AssetProperties.ConfigureVersioningPage>(),
        ["/administration/feeds/asset/set-case-sensitivity"] = new HandlerFactory<SetCaseSensitivityModePage>(),
        ["/administration/feeds/clear-cache"] = new HandlerFactory<ClearFeedCachePage>(),
        ["/administration/feeds/configure-usage-scanner"] = new HandlerFactory<ConfigureFeedUsageScannerPage>(),
        ["/administration/feeds/delete-package-container-scanner"] = new HandlerFactory<DeleteFeedPackageContainerScannerPage>(),
        ["/administration/feeds/delete-feed"] = new HandlerFactory<DeleteFeedPage>(),
        ["/administration/feeds/docker/configure-blob-storage"] = new HandlerFactory<ConfigureBlobStoragePage>(),
        ["/administration/feeds/docker/configure-external-layers"] = new HandlerFactory<ConfigureExternalLayersPage>(),
        ["/administration/feeds/docker/configure-layer-scanning"] = new HandlerFactory<ConfigureLayerScanningPage>(),
        ["/administration/feeds/docker/configure-versioning"] = new HandlerFactory<Pages.Administration.Feeds.Management.DockerProperties.ConfigureVersioningPage>(),
        ["/administration/feeds/configure-caching"] = new HandlerFactory<ConfigureCachingPage>(),
        ["/administration/feeds/configure-package-store"] = new HandlerFactory<ConfigurePackageStorePage>(),
        ["/administration/feeds/configure-promote-to-feed"] = new HandlerFactory<ConfigurePromoteToFeedPage>(),
        ["/administration/feeds/edit-alternate-names"] = new HandlerFactory<EditAlternateNamesPage>(),
        ["/administration/feeds/rename-feed"] = new HandlerFactory<RenameFeedPage>(),
        ["/administration/feeds/set-drop-path"] = new HandlerFactory<SetDropPathPage>(),
        ["/administration/feeds/set-description"] = new HandlerFactory<SetFeedDescriptionPage>(),
        ["/administration/feeds/features"] = new HandlerFactory<SetFeedFeaturesPage>(),
        ["/administration/feeds/set-package-store"] = new HandlerFactory<SetPackageStorePage>(),
        ["/administration/feeds/maven2/set-client-managed-versions"] = new HandlerFactory<SetClientManagedVersionsPage>(),
        ["/administration/feeds/maven2/set-invalid-versions"] = new HandlerFactory<SetInvalidVersionsPage>(),
        ["/administration/feeds/maven2/set-nonstandard-files"] = new HandlerFactory<SetNonstandardFilesPage>(),
        ["/administration/feeds/npm/set-audit-settings"] = new HandlerFactory<SetAuditSettingsPage>(),
        ["/administration/feeds/nuget/configure-symbol-server"] = new HandlerFactory<ConfigureSymbolServerPage>(),
        ["/administration/feeds/nuget/set-delisted"] = new HandlerFactory<SetDelistedPackageOptionsPage>(),
        ["/administration/feeds/nuget/set-feed-type"] = new HandlerFactory<SetFeedTypePage>(),
        ["/administration/feeds/nuget/set-invalid-api-keys"] = new HandlerFactory<SetInvalidApiKeysPage>(),
        ["/administration/feeds/nuget/set-proxy"] = new HandlerFactory<SetProxyIconsPage>(),
        ["/administration/feeds/nuget/set-api-support"] = new HandlerFactory<SetSupportedNuGetApiPage>(),
        ["/administration/feeds/rescan-layers"] = new HandlerFactory<RescanLayersPage>(),
        ["/administration/feeds/rubygems/set-dependencies-api"] = new HandlerFactory<SetDependenciesApiEnabledPage>(),
        ["/administration/feeds/set-feed-group"] = new HandlerFactory<SetFeedGroupPage>(),
        ["/administration/feeds/nuget/set-path"] = new HandlerFactory<SetFeedPathOverridePage>(),
        ["/administration/feeds/upack/set-vpack-build-mode"] = new HandlerFactory<SetVirtualPackageConstructionPage>(),
        ["/administration/feeds/verify-feed"] = new HandlerFactory<VerifyFeedPage>(),
        ["/administration/feeds/retention/activate"] = new HandlerFactory<ActivateRetentionRulesPage>(),
        ["/administration/feeds/retention/deactivate"] = new HandlerFactory<DeactivateRetentionRulesPage>(),
        ["/administration/feeds/retention/delete-rule"] = new HandlerFactory<DeleteRetentionRulePage>(),
        ["/administration/feeds/retention/edit"] = new HandlerFactory<EditRetentionRulePage>(),
        ["/administration/licensing/activate"] = new HandlerFactory<AutoActivatePage>(),
        ["/administration/licensing/change-license-key"] = new HandlerFactory<ChangeLicenseKeyPage>(),
        ["/administration/licensing/configure-edge-node"] = new HandlerFactory<ConfigureEdgeNodePage>(),
        ["/administration/licensing"] = new HandlerFactory<LicensingOverviewPage>(),
        ["/administration/licensing/manual-activation"] = new HandlerFactory<ManualActivationPage>(),
        ["/administration/licensing/rate-limit"] = new HandlerFactory<RateLimitsPage>(),
        ["/administration/licensing/request-license-key"] = new HandlerFactory<RequestLicenseKeyPage>(),
        ["/administration/licensing/violations"] = new HandlerFactory<ViolationsListPage>(),
        ["/administration/localization/create-language"] = new HandlerFactory<CreateLanguagePage>(),
        ["/administration/localization/delete-language"] = new HandlerFactory<DeleteLanguagePage>(),
        ["/administration/localization/edit-language"] = new HandlerFactory<EditLanguagePage>(),
        ["/administration/localization/edit-language-value"] = new HandlerFactory<EditLanguageValuePage>(),
        ["/administration/localization/import-language"] = new HandlerFactory<ImportLanguagePage>(),
        ["/administration/localization/languages"] = new HandlerFactory<ListLanguagesPage>(),
        ["/administration/notifiers/delete"] = new HandlerFactory<DeleteNotifierPage>(),
        ["/administration/notifiers/edit"] = new HandlerFactory<EditNotifierPage>(),
        ["/administration/notifiers/dispatches"] = new HandlerFactory<ListNotifierDispatchesPage>(),
        ["/administration/notifiers"] = new HandlerFactory<ListNotifiersPage>(),
        ["/administration/notifiers/variables/edit"] = new HandlerFactory<EditVariablePage>(),
        ["/administration/notifiers/variables"] = new HandlerFactory<ListVariablesPage>(),
        ["/administration/notifiers/dispatches/results"] = new HandlerFactory<ViewDispatchResultsPage>(),
        ["/administration/package-container-scanners/edit"] = new HandlerFactory<CreateOrEditPackageContainerScannerPage>(),
        ["/administration/package-container-scanners/delete"] = new HandlerFactory<DeletePackageContainerScannerPage>(),
        ["/administration/package-container-scanners"] = new HandlerFactory<PackageContainerScannersOverviewPage>(),
        ["/administration/package-container-scanners/create"] = new HandlerFactory<SelectPackageContainerScannerPage>(),
        ["/administration/projects/build-stages/edit"] = new HandlerFactory<CreateOrEditBuildStagePage>(),
        ["/administration/projects/build-stages/delete"] = new HandlerFactory<DeleteBuildStagePage>(),
        ["/administration/projects/build-stages"] = new HandlerFactory<ListBuildStagesPage>(),
        ["/administration/proxy-configuration"] = new HandlerFactory<ProxyConfigurationPage>(),
        ["/administration/ossmetadatacache/edit"] = new HandlerFactory<EditProviderPage>(),
        ["/administration/ossmetadatacache/list"] = new HandlerFactory<ListMetadataPage>(),
        ["/administration/ossmetadatacache"] = new HandlerFactory<OssMetadataCachePage>(),
        ["/administration/scheduled-tasks"] = new HandlerFactory<ScheduledJobsOverviewPage>(),
        ["/administration/scheduled-tasks/start"] = new HandlerFactory<StartScheduledJobPage>(),
        ["/administration/scheduled-tasks/edit"] = new HandlerFactory<UpdateScheduledJobPage>(),
        ["/administration/security/users"] = new HandlerFactory<BuiltInUsersAndGroupsPage>(),
        ["/administration/security/privileges/view-effective"] = new HandlerFactory<EffectivePrivilegesPage>(),
        ["/administration/security/external/configure-saml-authentication"] = new HandlerFactory<ConfigureSamlAuthenticationPage>(),
        ["/administration/security/external/configure-saml-azure-ad"] = new HandlerFactory<ConfigureSamlAzureAdAuthenticationPage>(),
        ["/administration/security/external/configure-saml-ping-id"] = new HandlerFactory<ConfigureSamlPingIdAuthenticationPage>(),
        ["/administration/security/select-saml-provider"] = new HandlerFactory<SelectSamlProviderPage>(),
        ["/administration/security/toggle-saml-authentication"] = new HandlerFactory<ToggleSamlAuthenticationPage>(),
        ["/administration/security/privileges/add"] = new HandlerFactory<AddPrivilegePage>(),
        ["/administration/security/privileges/roles/edit"] = new HandlerFactory<CreateOrEditRolePage>(),
        ["/administration/security/roles/delete"] = new HandlerFactory<DeleteRolePage>(),
        ["/administration/security/privileges/export"] = new HandlerFactory<ExportPrivilegesPage>(),
        ["/administration/security/privileges/import"] = new HandlerFactory<ImportPrivilegesPage>(),
        ["/administration/security/customize-tasks"] = new HandlerFactory<RolesOverviewPage>(),
        ["/administration/security/tasks"] = new HandlerFactory<TasksPage>(),
        ["/administration/security/directories/edit"] = new HandlerFactory<CreateOrEditUserDirectoryPage>(),
        ["/administration/security/disable-builtin-users"] = new HandlerFactory<DisableBuiltInUsersPage>(),
        ["/administration/security/integrated-authentication/advanced"] = new HandlerFactory<IntegratedAuthenticationAdvancedPage>(),
        ["/administration/security/manage-directories"] = new HandlerFactory<ManageUserDirectoriesPage>(),
        ["/administration/security/create-new-directory"] = new HandlerFactory<SelectNewUserDirectoryTypePage>(),
        ["/administration/security/test-user-directories"] = new HandlerFactory<TestUserDirectoriesPage>(),
        ["/administration/security/toggle-integrated-authentication"] = new HandlerFactory<ToggleIntegratedAuthenticationPage>(),
        ["/administration/security/toggle-username-password-authentication"] = new HandlerFactory<ToggleUserNamePasswordAuthenticationPage>(),
        ["/administration/security/users/group"] = new HandlerFactory<CreateOrEditGroupPage>(),
        ["/administration/security/users/user"] = new HandlerFactory<CreateOrEditUserPage>(),
        ["/administration/security/users/delete-group"] = new HandlerFactory<DeleteGroupPage>(),
        ["/administration/security/users/delete-user"] = new HandlerFactory<DeleteUserPage>(),
        ["/administration/security/users/export"] = new HandlerFactory<ExportUsersAndGroupsPage>(),
        ["/administration/security/users/import"] = new HandlerFactory<ImportUsersAndGroupsPage>(),
        ["/administration/service-status"] = new HandlerFactory<ServiceMonitorPage>(),
        ["/administration/smtp"] = new HandlerFactory<SmtpConfigurationPage>(),
        ["/administration/updates"] = new HandlerFactory<UpdatesOverviewPage>(),
        ["/administration/web-server/change-certificate"] = new HandlerFactory<ChangeCertificatePage>(),
        ["/administration/web-server/edit-bindings/confirm"] = new HandlerFactory<ConfirmHttpBindingsPage>(),
        ["/administration/web-server/edit-bindings"] = new HandlerFactory<EditHttpBindingsPage>(),
        ["/administration/web-server/http-settings"] = new HandlerFactory<HttpSettingsPage>(),
        ["/administration/web-server/http-settings/configure"] = new HandlerFactory<HttpSettingsPage.ConfigureWebServerPage>(),
        ["/administration/whitelabel"] = new HandlerFactory<WhiteLabelPage>(),
        ["/apk-feeds/configure-key"] = new HandlerFactory<ConfigureFeedRsaKeyPage>(),
        ["/apk-packages/add-package"] = new HandlerFactory<AddApkPackagePage>(),
        ["/apk-packages/push-curl"] = new HandlerFactory<Pages.Apk.Packages.PushViaCurlPage>(),
        ["/apk-packages/add-package/upload"] = new HandlerFactory<UploadApkPackagePage>(),
        ["/asset-properties/add-assets"] = new HandlerFactory<AddAssetsPage>(),
        ["/assets"] = new HandlerFactory<AssetDirectoriesPage>(),
        ["/asset-properties/bulk-move-asset"] = new HandlerFactory<BulkMoveAssetPage>(),
        ["/asset-properties/create-directory"] = new HandlerFactory<CreateDirectoryPage>(),
        ["/asset-properties/delete-file"] = new HandlerFactory<DeleteAssetPage>(),
        ["/asset-properties/delete-dir"] = new HandlerFactory<DeleteDirectoryPage>(),
        ["/asset-properties/edit-metadata"] = new HandlerFactory<EditUserMetadataEntryPage>(),
        ["/asset-properties/import-archive"] = new HandlerFactory<ImportArchivePage>(),
        ["/asset-properties/import-from-drop-path"] = new HandlerFactory<ImportAssetFromDropFolderPage>(),
        ["/asset-properties/import-cloud-assets"] = new HandlerFactory<ImportCloudAssetsPage>(),
        ["/asset-properties/move-asset"] = new HandlerFactory<MoveAssetPage>(),
        ["/asset-properties/rename"] = new HandlerFactory<RenameAssetPage>(),
        ["/asset-properties/restore-file"] = new HandlerFactory<RestoreOldVersionPage>(),
        ["/asset-properties/search"] = new HandlerFactory<SearchAssetsPage>(),
        ["/asset-properties/cache-header"] = new HandlerFactory<SetCacheHeaderPage>(),
        ["/asset-properties/content-type"] = new HandlerFactory<SetContentTypePage>(),
        ["/asset-properties/upload-using-api"] = new HandlerFactory<UploadApiPage>(),
        ["/asset-properties/upload-large-asset"] = new HandlerFactory<UploadLargeAssetPage>(),
        ["/packages/add-bower-package"] = new HandlerFactory<AddBowerPackagePage>(),
        ["/bower-packages/add-packages/edit"] = new HandlerFactory<CreateOrEditBowerPackagePage>(),
        ["/bower-packages/delete-package"] = new HandlerFactory<DeleteBowerPackagePage>(),
        ["/bower-packages/add-packages/pull"] = new HandlerFactory<PullBowerPackagePage>(),
        ["/bower-packages/add-package/register"] = new HandlerFactory<RegisterPackageViaBowerPage>(),
        ["/cargo-packages/add-package"] = new HandlerFactory<AddCargoPackagePage>(),
        ["/cargo-packages/add-package/publish"] = new HandlerFactory<PushPackageViaCargoPage>(),
        ["/cargo-packages/add-package/upload"] = new HandlerFactory<UploadCargoPackagePage>(),
        ["/change-password"] = new HandlerFactory<ChangePasswordPage>(),
        ["/composer-packages/add-package"] = new HandlerFactory<AddComposerPackagePage>(),
        ["/composer-packages/add-package/upload"] = new HandlerFactory<UploadComposerPackagePage>(),
        ["/conan-packages/add-package"] = new HandlerFactory<AddConanPackagePage>(),
        ["/conan-packages/delete-revision"] = new HandlerFactory<ConanDeleteRevisionPage>(),
        ["/packages/add-conda-package"] = new HandlerFactory<AddCondaPackagePage>(),
        ["/conda-packages/push-curl"] = new HandlerFactory<Pages.Conda.Packages.PushViaCurlPage>(),
        ["/conda-packages/add-package/upload"] = new HandlerFactory<UploadCondaPackagePage>(),
        ["/connectors/add-additional-feed-connector"] = new HandlerFactory<AddAdditionalFeedConnectorPage>(),
        ["/connectors/add-filter-rule"] = new HandlerFactory<AddConnectorFilterRulePage>(),
        ["/connectors/add-feed-connector"] = new HandlerFactory<AddFeedConnectorPage>(),
        ["/connectors/edit-filter-rules"] = new HandlerFactory<BulkEditConnectorFilterRulesPage>(),
        ["/connectors/configure-filtering"] = new HandlerFactory<ConfigureConnectorFilteringPage>(),
        ["/connectors/maven-index-download"] = new HandlerFactory<ConfigureMavenIndexDownloadPage>(),
        ["/connectors/configure-metadata-cache"] = new HandlerFactory<ConfigureMetadataCachePage>(),
        ["/connectors/index-files"] = new HandlerFactory<ConnectorIndexFilesPage>(),
        ["/connectors/delete"] = new HandlerFactory<DeleteConnectorPage>(),
        ["/connectors/delete-feed-connector"] = new HandlerFactory<DeleteFeedConnectorPage>(),
        ["/connectors/create"] = new HandlerFactory<EditConnectorPage>(),
        ["/connectors"] = new HandlerFactory<ListConnectorsPage>(),
        ["/connectors/metadata-cache"] = new HandlerFactory<MetadataCacheOverviewPage>(),
        ["/connectors/select"] = new HandlerFactory<SelectNewConnectorTypePage>(),
        ["/connector/connector"] = new HandlerFactory<ViewConnectorPage>(),
        ["/cran-packages/add-package"] = new HandlerFactory<AddCranPackagePage>(),
        ["/cran-packages/add-package/pull"] = new HandlerFactory<PullCranPackagePage>(),
        ["/cran-packages/push-r"] = new HandlerFactory<PushViaRPage>(),
        ["/cran-packages/add-package/upload"] = new HandlerFactory<UploadCranPackagePage>(),
        ["/debian2-feeds/configure-key"] = new HandlerFactory<ConfigureFeedSigningKeyPage>(),
        ["/debian2-packages/add-package"] = new HandlerFactory<Pages.Debian2.Packages.AddDebianPackagePage>(),
        ["/debian2-packages/push-curl"] = new HandlerFactory<Pages.Debian2.Packages.PushViaCurlPage>(),
        ["/debian2-packages/add-package/upload"] = new HandlerFactory<Pages.Debian2.Packages.UploadDebianPackagePage>(),
        ["/debian-feeds/add-trusted-key"] = new HandlerFactory<AddTrustedDebianKeyPage>(),
        ["/debian-feeds/configure"] = new HandlerFactory<ConfigureDebianRepositoryPage>(),
        ["/debian-feeds/generate-signing-key"] = new HandlerFactory<GenerateDebianSigningKeyPage>(),
        ["/debian-packages/add-package"] = new HandlerFactory<Pages.Debian.Packages.AddDebianPackagePage>(),
        ["/debian-packages/add-package/simple-rest-api"] = new HandlerFactory<DebianSimpleRestApiPage>(),
        ["/packages/debian/delete"] = new HandlerFactory<DeleteDebianPackagePage>(),
        ["/debian-packages/add-package/pull"] = new HandlerFactory<PullDebianPackagePage>(),
        ["/debian-packages/add-package/upload"] = new HandlerFactory<Pages.Debian.Packages.UploadDebianPackagePage>(),
        ["/containers"] = new HandlerFactory<ListLocalRepositoriesPage>(),
        ["/containers/bulk-delete"] = new HandlerFactory<BulkDeleteImagesPage>(),
        ["/containers/bulk-promote"] = new HandlerFactory<BulkPromoteImagesPage>(),
        ["/containers/registry"] = new HandlerFactory<ListRepositoriesPage>(),
        ["/docker-pages/repositories/delete"] = new HandlerFactory<DeleteRepositoryPage>(),
        ["/docker-pages/repositories/edit"] = new HandlerFactory<EditRepositoryPage>(),
        ["/docker-pages/push-image"] = new HandlerFactory<PushDockerImagePage>(),
        ["/docker-pages/tags/create"] = new HandlerFactory<CreateTagPage>(),
        ["/docker-pages/tags/delete"] = new HandlerFactory<DeleteTagsPage>(),
        ["/containers/add-download"] = new HandlerFactory<ImageUsagePage.AddImageManualDownloadPage>(),
        ["/docker-pages/tags/promote"] = new HandlerFactory<PromoteTagPage>(),
        ["/docker-pages/pull-tag"] = new HandlerFactory<PullTagPage>(),
        ["/docker-pages/reanalyze"] = new HandlerFactory<ReanalyzeImagePage>(),
        ["/error"] = new HandlerFactory<ErrorPage>(),
        ["/nuget"] = new HandlerFactory<FeedRootErrorPage>(),
        ["/errors/directory"] = new HandlerFactory<UserDirectoryErrorPage>(),
        ["/errors/user-not-found"] = new HandlerFactory<UserNotFoundErrorPage>(),
        ["/executions/execution-details"] = new HandlerFactory<ExecutionDetailsPage>(),
        ["/executions/execution-in-progress"] = new HandlerFactory<ExecutionInProgressPage>(),
        ["/executions"] = new HandlerFactory<ExecutionsListPage>(),
        ["/feed/new/configure23"] = new HandlerFactory<CreateNewFeedModalPage>(),
        ["/feed/new/confirm"] = new HandlerFactory<CreateNewFeedModalPage.FeedCreatedPage>(),
        ["/feed/new"] = new HandlerFactory<CreateNewFeedPage>(),
        ["/feed/edit-usage-instructions"] = new HandlerFactory<CreateOrUpdateFeedUsageInstructionsPage>(),
        ["/feed/edit-package-install-instructions"] = new HandlerFactory<CreateOrUpdatePackageInstallationInstructionsPage>(),
        ["/feed/health-report"] = new HandlerFactory<FeedHealthReportPage>(),
        ["/feed/usage-instructions"] = new HandlerFactory<FeedUsageInstructionsPage>(),
        ["/feed/import"] = new HandlerFactory<ImportFeedPage>(),
        ["/feed/bulk-import-packages"] = new HandlerFactory<ImportFromPathPage>(),
        ["/feed/import/packagesv2"] = new HandlerFactory<ImportPackagesForTheNewPage>(),
        ["/feed/import/packages2"] = new HandlerFactory<ImportPackagesPage>(),
        ["/feed/import/packages"] = new HandlerFactory<ImportPackagesPageOfTheOld>(),
        ["/feeds"] = new HandlerFactory<ListFeedsPage>(),
        ["/feed/manage/configure-deletion-records"] = new HandlerFactory<ConfigureDeletionRecordsPage>(),
        ["/feed/manage/configure-feed-layout"] = new HandlerFactory<ConfigureFeedLayoutPage>(),
        ["/feed/manage/connectors"] = new HandlerFactory<ManageFeedConnectorsPage>(),
        ["/feed/manage/policies"] = new HandlerFactory<ManageFeedPoliciesPage>(),
        ["/feed/manage/policies/blocking"] = new HandlerFactory<ManageFeedPoliciesPage.ConfigureDownloadBlockingPage>(),
        ["/feed/manage"] = new HandlerFactory<ManageFeedPropertiesPage>(),
        ["/feed/manage/storage"] = new HandlerFactory<ManageFeedStoragePage>(),
        ["/feed/manage/symbol-server"] = new HandlerFactory<ManageFeedSymbolServerPage>(),
        ["/feed/manage/migrate-debian-legacy"] = new HandlerFactory<MigrateDebianLegacyFeedsPage>(),
        ["/feed/manage/migrate-maven-legacy"] = new HandlerFactory<MigrateMavenLegacyFeedPage>(),
        ["/helm-charts/add"] = new HandlerFactory<AddHelmChartPage>(),
        ["/helm-charts/push-curl"] = new HandlerFactory<PushHelmChartViaCurlPage>(),
        ["/helm-charts/push-powershell"] = new HandlerFactory<PushHelmChartViaPowerShellPage>(),
        ["/helm-charts/add-chart/upload"] = new HandlerFactory<UploadHelmChartPage>(),
        ["/licenses/files/add"] = new HandlerFactory<AddLicenseFilePage>(),
        ["/licenses/add-package-name"] = new HandlerFactory<AddLicensePackageNamePage>(),
        ["/licenses/add-purl"] = new HandlerFactory<AddLicensePurlPage>(),
        ["/licenses/add-spdx"] = new HandlerFactory<AddLicenseSpdxPage>(),
        ["/licenses/add-url"] = new HandlerFactory<AddLicenseUrlPage>(),
        ["/licenses/add-license"] = new HandlerFactory<CreateLicensePage>(),
        ["/licenses/delete"] = new HandlerFactory<DeleteLicensePage>(),
        ["/licenses/edit-license"] = new HandlerFactory<EditLicenseDefinitionPage>(),
        ["/licenses"] = new HandlerFactory<LicensesOverviewPage>(),
        ["/licenses/builds"] = new HandlerFactory<ListLicenseBuildsPage>(),
        ["/licenses/files"] = new HandlerFactory<ListLicenseFilesPage>(),
        ["/licenses/files/manually-add"] = new HandlerFactory<ListLicenseFilesPage.ManuallyAddLicenseFilePage>(),
        ["/licenses/packages"] = new HandlerFactory<ListLicensePackagesPage>(),
        ["/licenses/types"] = new HandlerFactory<ListLicenseTypesPage>(),
        ["/licenses/rebuild-database"] = new HandlerFactory<ListLicenseTypesPage.RebuildLicenseTypesPage>(),
        ["/licenses/view-licenses-rule"] = new HandlerFactory<ViewLicenseRulesPage>(),
        ["/licenses/files/view"] = new HandlerFactory<ViewLicenseFilePage>(),
        ["/log-in"] = new HandlerFactory<LogInPage>(),
        ["/log-out"] = new HandlerFactory<LogOutPage>(),
        ["/maven2-artifacts/add"] = new HandlerFactory<AddMaven2ArtifactPage>(),
        ["/maven2-artifacts/pull"] = new HandlerFactory<PullMaven2ArtifactsPage>(),
        ["/maven2-artifacts/upload-package"] = new HandlerFactory<UploadMaven2ArtifactFilePage>(),
        ["/maven2-artifacts/upload"] = new HandlerFactory<UploadMaven2PomFilePage>(),
        ["/maven-artifacts/add"] = new HandlerFactory<AddMavenArtifactPage>(),
        ["/maven-artifacts/create-artifact"] = new HandlerFactory<CreateMavenArtifactPage>(),
        ["/maven-artifacts/pull"] = new HandlerFactory<PullMavenArtifactPage>(),
        ["/maven-artifacts/pull/status"] = new HandlerFactory<PullMavenArtifactStatusPage>(),
        ["/maven-artifacts/upload-package"] = new HandlerFactory<UploadMavenArtifactFilePage>(),
        ["/maven-artifacts/upload"] = new HandlerFactory<UploadMavenArtifactPage>(),
        ["/packages/add-npm-package"] = new HandlerFactory<AddNpmPackagePage>(),
        ["/npm-packages/edit-package"] = new HandlerFactory<EditNpmPackagePage>(),
        ["/npm-packages/add-package/publish"] = new HandlerFactory<PushPackageViaNpmPage>(),
        ["/npm-packages/add-package/upload"] = new HandlerFactory<UploadNpmPackagePage>(),
        ["/packages/nuget/add-package"] = new HandlerFactory<AddNuGetPackagePage>(),
        ["/packages/add-package/push"] = new HandlerFactory<PushViaNuGetPage>(),
        ["/packages/add-package/upload"] = new HandlerFactory<Pages.NuGet.Packages.UploadPackagePage>(),
        ["/packages/from-purl"] = new HandlerFactory<BrowsePurlPage>(),
        ["/packages/delete-file"] = new HandlerFactory<DeletePackageFilePage>(),
        ["/packages/delete"] = new HandlerFactory<DeletePackagePage>(),
        ["/packages"] = new HandlerFactory<ListLocalPackagesPage>(),
        ["/packages/bulk-delete"] = new HandlerFactory<BulkDeletePackagesPage>(),
        ["/packages/bulk-promote"] = new HandlerFactory<BulkPromotePackagesPage>(),
        ["/package-files/download"] = new HandlerFactory<PackageFilesPage.DownloadPackageFileHandler>(),
        ["/packages/files/preview-virtualpack"] = new HandlerFactory<PackageFilesPage.PreviewVirtualPackPage>(),
        ["/packages/add-deployment"] = new HandlerFactory<PackageHistoryPage.AddManualDeploymentPage>(),
        ["/packages/add-download"] = new HandlerFactory<PackageUsagePage.AddManualDownloadPage>(),
        ["/packages/add-usage"] = new HandlerFactory<PackageUsagePage.AddManualUsagePage>(),
        ["/packages/promote"] = new HandlerFactory<PromotePackagePage>(),
        ["/packages/pull"] = new HandlerFactory<PullPackagePage>(),
        ["/packages/pull/status"] = new HandlerFactory<PullPackagePage.PullPackageStatusPage>(),
        ["/packages/reanalyze"] = new HandlerFactory<ReanalyzePackagePage>(),
        ["/packages/repackage"] = new HandlerFactory<RepackagePage>(),
        ["/packages/status"] = new HandlerFactory<SetPackageStatusPage>(),
        ["/packages/upload-pgutil"] = new HandlerFactory<UploadPackageUsingPgutilPage>(),
        ["/policies/edit-policy/exception"] = new HandlerFactory<CreateOrEditExceptionPage>(),
        ["/administration/policies/new"] = new HandlerFactory<CreateSharedPolicyPage>(),
        ["/policies/edit-policy/license"] = new HandlerFactory<EditLicenseRulePage>(),
        ["/policies/edit-policy/other"] = new HandlerFactory<EditOtherRulesPage>(),
        ["/policies/edit-policy"] = new HandlerFactory<EditPolicyPage>(),
        ["/policies/edit-policy/shared"] = new HandlerFactory<EditPolicyPage.EditSharedPolicyPage>(),
        ["/policies/edit-policy/delete"] = new HandlerFactory<EditPolicyPage.DeleteSharedPolicyPage>(),
        ["/policies/edit-policy/vulnerability"] = new HandlerFactory<EditVulnerabilityRulePage>(),
        ["/administration/policies"] = new HandlerFactory<ListPoliciesPage>(),
        ["/policies/edit-policy/edit-scope"] = new HandlerFactory<SetRuleScopePage>(),
        ["/projects/builds/analyze"] = new HandlerFactory<AnalyzeBuildPage>(),
        ["/projects2/builds/build"] = new HandlerFactory<BuildOverviewPage>(),
        ["/projects/builds/bulk-delete"] = new HandlerFactory<BulkDeleteBuildsPage>(),
        ["/projects/issues/bulk-delete"] = new HandlerFactory<BulkDeleteProjectIssuesPage>(),
        ["/projects/builds/bulk-edit"] = new HandlerFactory<BulkEditBuildsPage>(),
        ["/projects/issues/bulk-resolve"] = new HandlerFactory<BulkResolveIssuesPage>(),
        ["/projects/builds/edit"] = new HandlerFactory<CreateOrEditBuildPage>(),
        ["/projects/builds/packages/edit"] = new HandlerFactory<CreateOrEditBuildPage.EditBuildPackagesPage>(),
        ["/projects2/builds/comment"] = new HandlerFactory<CreateOrEditCommentPage>(),
        ["/projects/builds/delete"] = new HandlerFactory<DeleteBuildPage>(),
        ["/projects/builds/export-sbom"] = new HandlerFactory<ExportSbomPage>(),
        ["/projects/issues"] = new HandlerFactory<ListBuildIssuesPage>(),
        ["/projects2/packages"] = new HandlerFactory<ListBuildPackagesPage>(),
        ["/projects/builds"] = new HandlerFactory<ListBuildsPage>(),
        ["/projects2/vulnerabilities"] = new HandlerFactory<ListBuildVulnerabilitiesPage>(),
        ["/projects/builds/analyze/work"] = new HandlerFactory<PerformBuildAnalysisPage>(),
        ["/projects/project"] = new HandlerFactory<ProjectOverviewPage>(),
        ["/projects2/builds/promote"] = new HandlerFactory<PromoteBuildPage>(),
        ["/projects/issues/resolve"] = new HandlerFactory<ResolveProjectIssuePage>(),
        ["/projects/bulk-delete"] = new HandlerFactory<BulkDeleteProjectsPage>(),
        ["/projects/edit"] = new HandlerFactory<CreateOrEditProjectPage>(),
        ["/projects/delete"] = new HandlerFactory<DeleteProjectPage>(),
        ["/projects/import-sbom"] = new HandlerFactory<ImportSbomPage>(),
        ["/projects"] = new HandlerFactory<ListProjectsPage>(),
        ["/pub-packages/add-package"] = new HandlerFactory<AddPubPackagePage>(),
        ["/pub-packages/add-package/publish"] = new HandlerFactory<PushPackageViaPubPage>(),
        ["/pub-packages/add-package/upload"] = new HandlerFactory<UploadPubPackagePage>(),
        ["/pypi-packages/add-package"] = new HandlerFactory<AddPypiPackagePage>(),
        ["/pypi-packages/add-package/push"] = new HandlerFactory<PushViaTwinePage>(),
        ["/pypi-packages/add-package/pgutil"] = new HandlerFactory<PushWithPgutilPage>(),
        ["/pypi-packages/add-package/upload"] = new HandlerFactory<UploadPypiPackagePage>(),
        ["/reference/api"] = new HandlerFactory<ApiReferencePage>(),
        ["/reference/function"] = new HandlerFactory<FunctionReferencePage>(),
        ["/replication/add-manual-connection"] = new HandlerFactory<AddManualIncomingPage>(),
        ["/replication/edge-nodes"] = new HandlerFactory<EdgeNodesOverviewPage>(),
        ["/administration/edge-nodes/add"] = new HandlerFactory<EdgeNodesOverviewPage.AddEdgeNodePage>(),
        ["/administration/edge-nodes/add/manual"] = new HandlerFactory<EdgeNodesOverviewPage.AddManualEdgeNodePage>(),
        ["/replication/manual"] = new HandlerFactory<ManuallyRunReplicationPage>(),
        ["/replication/migrate"] = new HandlerFactory<ReplicationOfTheOldMigrationPage>(),
        ["/replication"] = new HandlerFactory<ReplicationOverviewPage>(),
        ["/replication/about-incoming"] = new HandlerFactory<ReplicationOverviewPage.AboutIncomingReplication>(),
        ["/replication/configure/edit"] = new HandlerFactory<ReplicationWizardPage>(),
        ["/"] = new HandlerFactory<RootPage>(),
        ["/retry-migration"] = new HandlerFactory<RootPage.RetryMigrationPage>(),
        ["/rpm-packages/add-package"] = new HandlerFactory<AddRpmPackagePage>(),
        ["/rpm-packages/repo-import"] = new HandlerFactory<ImportRepositoryPage>(),
        ["/rpm-packages/push-curl"] = new HandlerFactory<Pages.Rpm.Packages.PushViaCurlPage>(),
        ["/rpm-packages/add-package/upload"] = new HandlerFactory<UploadRpmPackagePage>(),
        ["/gems/add-gem"] = new HandlerFactory<AddGemPage>(),
        ["/gems/edit"] = new HandlerFactory<EditGemExtendedDataPage>(),
        ["/gems/add-gem/pull"] = new HandlerFactory<PullGemPage>(),
        ["/gems/add-gem/push"] = new HandlerFactory<PushViaGemPage>(),
        ["/gems/add-gem/upload"] = new HandlerFactory<UploadGemPage>(),
        ["/saml-login"] = new HandlerFactory<SamlLoginPage>(),
        ["/sca/compliance-report"] = new HandlerFactory<ComplianceReportPage>(),
        ["/sca"] = new HandlerFactory<ScaOverviewPage>(),
        ["/terraform-packages/add-package"] = new HandlerFactory<AddTerraformModulePage>(),
        ["/terraform-packages/add-package/upload"] = new HandlerFactory<AddTerraformModulePage.UploadModulePage>(),
        ["/terraform-modules/pull"] = new HandlerFactory<PullTerraformModulePage>(),
        ["/universal-packages/add-package"] = new HandlerFactory<Pages.Universal.Packages.AddPackagePage>(),
        ["/universal-packages/create-package"] = new HandlerFactory<CreateUniversalPackagePage>(),
        ["/universal-packages/create-package/upload-files"] = new HandlerFactory<CreateUniversalPackagePage.UploadFilesUniversalPackagePage>(),
        ["/universal-packages/create-package/upload-files/upload"] = new HandlerFactory<CreateUniversalPackagePage.UpackFileUploadHandler>(),
        ["/universal-packages/edit-package"] = new HandlerFactory<EditUniversalPackagePage>(),
        ["/universal-packages/push-curl"] = new HandlerFactory<Pages.Universal.Packages.PushViaCurlPage>(),
        ["/universal-packages/push"] = new HandlerFactory<PushViaProGetExePage>(),
        ["/universal-packages/add-package/upload"] = new HandlerFactory<Pages.Universal.Packages.UploadPackagePage>(),
        ["/users/api-key/edit"] = new HandlerFactory<EditPersonalApiKeyPage>(),
        ["/users/api-key"] = new HandlerFactory<ListPersonalApiKeysPage>(),
        ["/users/preferences"] = new HandlerFactory<UserPreferencesPage>(),
        ["/vsix-packages/add-package"] = new HandlerFactory<Pages.Vsix.Packages.AddPackagePage>(),
        ["/vsix-packages/add-package/powershell"] = new HandlerFactory<PushViaPowerShellPage>(),
        ["/vsix-packages/add-package/upload"] = new HandlerFactory<Pages.Vsix.Packages.UploadPackagePage>(),
        ["/vulnerabilities/assess-pgvd"] = new HandlerFactory<AssessmentVulnerabilityPage>(),
        ["/vulnerabilities/bulk-edit"] = new HandlerFactory<BulkEditVulnerabilitiesPage>(),
        ["/vulnerabilities/vulnerability/create-comment"] = new HandlerFactory<CreateCommentPage>(),
        ["/vulnerabilities/list"] = new HandlerFactory<ListVulnerabilitiesPage>(),
        ["/vulnerabilities/assess-pgvd/edit-scope"] = new HandlerFactory<SetAssessmentScopePage>(),
        ["/vulnerabilities"] = new HandlerFactory<VulnerabilitiesOverviewPage>(),
        ["/vulnerable-nuget-package-info"] = new HandlerFactory<VulnerabilityDetailsFreePage>(),
        ["/vulnerabilities/vulnerability"] = new HandlerFactory<VulnerabilityDetailsPage>(),
        ["/api/storage"] = new HandlerFactory<FeedStorageApiHandler>(),
        ["/health"] = new HandlerFactory<HealthHandler>(),
        ["/api/promotions/list"] = new HandlerFactory<ListPackagePromotionsApiHandler>(),
        ["/api/promotions/promote"] = new HandlerFactory<PromotePackageApiHandler>(),
        ["/api/repackaging/repackage"] = new HandlerFactory<RepackageApiHandler>(),
        ["/debug/integrated-auth"] = new HandlerFactory<IntegratedAuthHandler>(),
        ["/executions/logs"] = new HandlerFactory<ExecutionLogHandler>(),
        ["/api/version"] = new HandlerFactory<ProGetVersionHandler>(),
        ["/project/status/badge.svg"] = new HandlerFactory<ProjectComplianceStatusHandler>(),
        ["/robots.txt"] = new HandlerFactory<RobotsHandler>(),
        ["/saml-acs-callback-debug"] = new HandlerFactory<SamlAcsCallbackDebugHandler>(),
        ["/saml-acs-callback"] = new HandlerFactory<SamlAcsCallbackHandler>(),
        ["/upack/"] = new HandlerFactory<UPackFeedListHandler>(),
        ["/administration/all-settings"] = new AlternateHandlerFactory("/administration/advanced-settings", RedirectType.MovedPermanently, true),
        ["/administration/error-log"] = new AlternateHandlerFactory("/administration/logs", RedirectType.MovedPermanently, true),
        ["/429"] = new AlternateHandlerFactory("/administration/licensing/rate-limit", RedirectType.TemporaryRedirect, true),
        ["/administration/service"] = new AlternateHandlerFactory("/administration/service-status", RedirectType.MovedPermanently, true),
        ["/nuget/"] = new HandlerFactory<FeedRootErrorPage>(),
        ["/packages/unlicensed"] = new HandlerFactory<ListLocalPackagesPage>()
    };

    /// <summary>
    /// Every pattern given here is anchored with ^ and $, so it must match the whole path. Numbered
    /// groups carry the variable parts: "/dists/stable/main/binary-amd64/Packages" yields 1=stable,
    /// 2=main and 3=amd64. In the Debian download pattern, the backreferences \3 and \4 force the
    /// file name to begin with the two preceding segments. So
    /// "/debian-feeds/f1/d/c/pkg/1.0/pkg_1.0_x.deb" matches with 2="d/c" and 6="x", but
    /// "other_1.0_x.deb" in that position does not. "/containers/registry/name" matches here, while
    /// "/containers/registry" alone is a key in the simple table.
    /// </summary>
    protected override HandlerFactory[] GetConditionalUrls() => new HandlerFactory[]
    {
        new RegexHandlerFactory<ViewAssetFolderPropertiesPage>("^/asset-folder-properties/[^/]+/.*[^/]$"),
        new RegexHandlerFactory<ViewAssetHistoryPage>("^/asset-history/[^/]+/.*$"),
        new RegexHandlerFactory<ListRepositoriesRedirectHandler>("^/containers/registry/[^/]+$"),
        new RegexHandlerFactory<SymbolsErrorPage>("^/symbols/?(?>(?<FeedName>[^/]+))$"),
        new RegexHandlerFactory<FeedManagementApiHandler>("^/api/management(/.*)?$"),
        new RegexHandlerFactory<PackageDeploymentApiHandler>("^/api/package-deployment/.*$"),
        new RegexHandlerFactory<CommonPackagesApiHandler>("^/api/packages(/.*)?$"),
        new RegexHandlerFactory<ProGetJsonApiHandler>(@"^/api/json(?>.*)$"),
        new RegexHandlerFactory<ProGetSoapApiHandler>("^/api/soap.*$"),
        new RegexHandlerFactory<DebianPackageDownloadHandler>(@"^/debian-feeds/(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)/(?<4>[^/]+)/(?<5>\3_\4_(?<6>[^/]+)\.deb)$"),
        new RegexHandlerFactory<DebianPackageIndexHandler>(@"^/dists/(?<1>[^/]+)/(?<2>.+)/binary-(?<3>.+)/Packages$"),
        new RegexHandlerFactory<DebianPackageUploadHandler>(@"^/debian-packages/upload/(?<1>[^/]+)/(?<2>.+)/(?<3>[^/]+)\.deb$"),
        new RegexHandlerFactory<DebianPublicKeyHandler>(@"^/debian-feeds/(?<1>.+)\.pub$"),
        new RegexHandlerFactory<DebianReleaseIndexHandler>(@"^/dists/(?<1>[^/]+)/(?<2>Release|InRelease|Release\.gpg)$"),
        new RegexHandlerFactory<EdgeNodeDataHandler>("^/api/edge-node-data/(?>[^/]+.*)$"),
        new RegexHandlerFactory<FeedSyncHandler>("^/api/feed-replication/(?>[^/]+/.*)$"),
        new RegexHandlerFactory<SymbolServerHandler>(@"^/symbols/(?>(?<1>[^/]+)/[^/]+/(?<2>[0-9a-fA-F]+)/(?<3>.+))$"),
        new CanonicalRegexHandlerFactory<BrowseAssetsPage>(),
        new CanonicalRegexHandlerFactory<ViewAssetPage>(),
        new CanonicalRegexHandlerFactory<ApiKeyApiHandler>(),
        new CanonicalRegexHandlerFactory<LicensesApiHandler>(),
        new CanonicalRegexHandlerFactory<ScaApiHandler>(),
        new CanonicalRegexHandlerFactory<SettingsApiHandler>(),
        new CanonicalRegexHandlerFactory<SourceServerHandler>()
    };

}

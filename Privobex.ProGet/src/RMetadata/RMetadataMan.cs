/*
 * Resolves remote-metadata providers for packages and uses them to fetch listing, deprecation and
 * license data from upstream registries, caching the results in the database. Providers are read
 * from the database into a shared lazily built list, and are matched either by exact origin URL or
 * by package type and name pattern. A fetch picks a per-ecosystem async sequence of (version,
 * metadata) pairs, writes one cache row per version and then a package row with the highest and
 * highest stable versions. Readers use cached rows while they are fresh enough and otherwise
 * trigger that fetch, and one entry point copies changed listed and deprecated flags onto a local
 * package version.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Composer;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.ProGet.Feeds.NuGet;

namespace Privobex.ProGet.RMetadata
{
    public static class RMetadataMan
    {
        /// <summary>
        /// Finds the provider by exact origin URL rather than by type and name pattern, then uses
        /// the package URL's version id; it returns null when the origin is null or empty or no
        /// provider has that URL.
        /// </summary>
        public static PackageVersion? GetLatestPatchVersion(IPackageMetadata package, ILogSink log)
        {
            if (string.IsNullOrEmpty(package.OriginUrl))
                return null;

            var rmprovider = GetProvider(package.OriginUrl);
            if (rmprovider == null)
            {
                log.LogDebug($"No Remote Metadata Provider was found for \"{package.OriginUrl}\"");
                return null;
            }

            return GetLatestPatchVersion(package.PUrl, rmprovider, log);
        }

        /// <summary>
        /// Get the latest patch version for a package (ex. Given version 1.2.3, it could return 1.2.9).
        /// </summary>
        public static PackageVersion? GetLatestPatchVersion(PackageVersionId versionId, ILogSink log)
        {
            // Packages with no feed type cannot be parsed by ParsePackageVersion, so they are
            // rejected before any provider lookup.
            if (versionId.Name.FeedType == null) return null;

            var rmprovider = GetProvider(versionId);
            if (rmprovider == null)
            {
                log.LogDebug($"No Remote Metadata Provider was found for \"{versionId}\"");
                return null;
            }

            return GetLatestPatchVersion(versionId, rmprovider, log);
        }

        /// <summary>
        /// Reads only the cached version rows for this provider and name and never contacts the
        /// remote registry, so the answer is only as complete as the last fetch.
        /// </summary>
        private static PackageVersion? GetLatestPatchVersion(PackageVersionId versionId, RMetadataProviders_Extended rmprovider, ILogSink log)
        {
            // The query is deferred, so the ParsePackageVersion calls, and any exception they
            // throw, happen when Max enumerates it.
            var versions = from pv in DB.RMetadata_GetPackageVersions(rmprovider.RMetadataProvider_Id, versionId.Name.EnsureDatabaseId().Id)
                           where pv.ToPackageName() == versionId.Name // the above doesn't get type, as it's in RMetadataProviders
                           select ParsePackageVersion(versionId.Name.FeedType, pv.Package_Version);

            // Keeps cached versions with the same major and minor parts as the requested version
            // and takes the highest; for example, requested 1.2.3 with cached 1.2.1, 1.2.9 and
            // 1.3.0 gives 1.2.9.
            return versions.Where(ParsePackageVersion(versionId.Name.FeedType, versionId.Version).MajorMinorEquals).Max();
        }

        /// <summary>
        /// Returns the cached metadata when it is under a day old and carries details, and
        /// otherwise fetches every remote version, which also rewrites the cache, and returns the
        /// entry for the requested version; that may be null if the remote gave no details for it.
        /// </summary>
        public static async Task<RemotePackageMetadata?> GetRMetadataAsync(PackageVersionId version, ILogSink log)
        {
            if (version.Name.FeedType == null) return null;

            var rmprovider = GetProvider(version);
            if (rmprovider == null)
            {
                log.LogDebug($"No Remote Metadata Provider was found for \"{version}\"");
                return null;
            }

            var row = await DB.RMetadata_GetPackageVersionAsync(rmprovider.RMetadataProvider_Id, version.Name.Id, version.Version);
            // Rows stored with VersionOnly come from plain version lists and hold no listing or
            // deprecation data, so they are refetched even when fresh; a row searched 23 hours ago
            // with details is used as is.
            if (row != null && row.LastSearch_Date.AddDays(1) > DateTime.UtcNow && !(row.PackageInfo_Configuration?.Value ?? new RPackageInfo()).VersionOnly.GetValueOrDefault(false))
            {
                log.LogDebug($"Using recently cached ({row.LastSearch_Date}) metadata.");
                return FromCache(row);
            }

            log.LogDebug("Fetching results...");

            // Only the requested version's metadata is needed here; the latest version string is
            // discarded.
            var (latestVersion, metadata) = await FetchRemoteMetadataAsync(rmprovider, version.Name, version.Version, log);

            log.LogDebug("Using fetched metadata.");
            return metadata;
        }

        /// <summary>
        /// Returns true only when the local package version row was rewritten with remote listed or
        /// deprecated values; every early exit and the no-change case return false.
        /// </summary>
        public static async ValueTask<bool> UpdateConnectorOriginPackageAsync(IFeedPackageVersionTable packageVersionInfo, ILogSink log)
        {
            log.LogDebug("Attempting to update local package with remote metadata...");
            if (packageVersionInfo.Origin_Url == null)
            {
                log.LogDebug("Package does not specify an Origin URL; the package may need to be deleted and re-added.");
                return false;
            }

            var rmprovider = GetProvider(packageVersionInfo.Origin_Url);
            if (rmprovider == null)
            {
                log.LogDebug($"No Remote Metadata Provider was found for \"{packageVersionInfo.Origin_Url}\"");
                return false;
            }

            // The URL lookup above does not check name patterns, so the provider's patterns are
            // checked here against the package name.
            if (!rmprovider.RMetadataProvider_Configuration.Value.MatchesPatterns(packageVersionInfo.Package_Name))
            {
                log.LogDebug($"Package name (\"{packageVersionInfo.Package_Name}\") does not match provider's configured patterns.");
                return false;
            }

            // don't download remote metadata for really old packages, as they're probably purged and yanked and delisted and stuff
            if (packageVersionInfo.LastDownloaded_Date is { } lastDownloaded && lastDownloaded < DateTime.UtcNow.AddDays(-90))
            {
                // A null LastDownloaded_Date does not match the pattern above, so packages never
                // downloaded still get through.
                log.LogDebug("Package not downloaded within last 90 days, so remote metadata will not be updated.");
                return false;
            }

            RemotePackageMetadata? metadata = null;

            var row = await DB.RMetadata_GetPackageVersionAsync(
                rmprovider.RMetadataProvider_Id,
                packageVersionInfo.PackageName_Id,
                packageVersionInfo.Package_Version
            );
            if (row != null)
            {
                log.LogDebug($"Cached metadata from search on {row.LastSearch_Date}");

                // More recently downloaded packages are refreshed more often: downloaded within 7
                // days gives 24 hours, within 30 days gives 7 days, and older or never downloaded
                // gives 15 days. For example, downloaded 10 days ago with a search 8 days ago is
                // stale, since 8 days exceeds 7.
                var refreshThreshold = packageVersionInfo.LastDownloaded_Date switch
                {
                    DateTime d when d > DateTime.UtcNow.AddDays(-7) => TimeSpan.FromHours(24),
                    DateTime d when d > DateTime.UtcNow.AddDays(-30) => TimeSpan.FromDays(7),
                    _ => TimeSpan.FromDays(15)
                };

                if (row.LastSearch_Date + refreshThreshold < DateTime.UtcNow)
                {
                    log.LogDebug($"Metadata is considered stale due to last download date of {packageVersionInfo.LastDownloaded_Date}.");
                }
                else
                {
                    metadata = FromCache(row);
                }
            }

            // After a fetch, metadata is still null if the remote returned no detailed entry for
            // this exact version or the fetch failed, and the method then returns false.
            if (metadata == null)
            {
                log.LogDebug("Fetching remote metadata for package...");
                (_, metadata) = await FetchRemoteMetadataAsync(rmprovider, packageVersionInfo.GetPUrl().Name, packageVersionInfo.Package_Version, log);
                log.LogInformation("Remote metadata retrieved and cached.");
            }

            // Only values the remote actually reported are compared, so null Listed or Deprecated
            // never causes an update; the reason is compared only when Deprecated is known, for
            // example remote Listed false against a local Y indicator triggers the write.
            if (metadata != null
                && ((metadata.Listed is bool listedValue && (YNIndicator)listedValue != packageVersionInfo.Listed_Indicator)
                || (metadata.Deprecated is bool deprecatedValue && (YNIndicator)deprecatedValue != packageVersionInfo.Deprecated_Indicator)
                || (metadata.Deprecated != null && metadata.DeprecatedReason != packageVersionInfo.DeprecationReason_Text))
            )
            {
                log.LogDebug("Updating cached package metadata...");
                // These stay null for any field the remote did not report, and the deprecation
                // reason is only taken together with a known Deprecated value.
                bool? listed = null;
                bool? deprecated = null;
                string? deprecatedReason = null;

                if (metadata.Listed != null)
                    listed = metadata.Listed;
                if (metadata.Deprecated != null)
                {
                    deprecated = metadata.Deprecated;
                    deprecatedReason = metadata.DeprecatedReason;
                }

                // Arguments are positional; apart from the feed and version ids, only the listed,
                // deprecated and deprecation reason arguments carry values, each converted from
                // bool? to YNIndicator? by the switch expressions.
                await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                    packageVersionInfo.Feed_Id,
                    packageVersionInfo.PackageVersion_Id,
                    null,
                    null,
                    null,
                    null,
                    listed switch { var b => b == null ? default(YNIndicator?) : (YNIndicator)b },
                    null,
                    default,
                    null,
                    null,
                    null,
                    null,
                    null,
                    deprecated switch { var b => b == null ? default(YNIndicator?) : (YNIndicator)b },
                    deprecatedReason,
                    null,
                    null,
                    null);
                log.LogDebug("Cached package updated.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enumerates every remote version of the package, writing a cache row for each, and
        /// returns the normalized highest version with the metadata matching the requested version;
        /// on any exception it returns (null, null), although rows written before the failure stay
        /// in the cache.
        /// </summary>
        private static async Task<(string? LatestVersion, RemotePackageMetadata? Metadata)> FetchRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, string packageVersion, ILogSink log)
        {
            // Keys are compared case-sensitively against the provider's type name, and an unknown
            // type yields an empty sequence; the fetch methods are async iterators, so no network
            // call happens until the loop below enumerates them.
            var remoteItems = provider.PackageType_Name switch
            {
                "nuget" => FetchNuGetRemoteMetadataAsync(provider, packageName, log),

                "npm" => FetchNpmRemoteMetadataAsync(provider, packageName, log),

                "pypi" => FetchPypiRemoteMetadataAsync(provider, packageName, packageVersion, log),

                "pub" => FetchPubRemoteMetadataAsync(provider, packageName, log),

                "maven" => FetchMavenRemoteMetadataAsync(provider, packageName, packageVersion, log),

                "gem" => FetchRubyGemsRemoteMetadataAsync(provider, packageName, packageVersion, log),

                "conda" => FetchCondaRemoteMetadataAsync(provider, packageName, log),

                "cran" => FetchCranRemoteMetadataAsync(provider, packageName, log),

                "cargo" => FetchCargoRemoteMetadataAsync(provider, packageName, log),

                "conan" => FetchConanRemoteMetadataAsync(provider, packageName, log),

                "composer" => FetchComposerRemoteMetadataAsync(provider, packageName, log),

                _ => Enumerable.Empty<KeyValuePair<PackageVersion, RemotePackageMetadata?>>().ToAsyncEnumerable()
            };

            PackageVersion? latest = null;
            PackageVersion? latestStable = null;
            RemotePackageMetadata? metadata = null;

            // The package name needs a database id before the per-version and per-package rows can
            // be written.
            packageName = await packageName.EnsureDatabaseIdAsync();

            try
            {
                await foreach (var (thisvers, thisMetadata) in remoteItems)
                {
                    // Both maxima track across all pairs in arrival order; for example 2.0.0-beta
                    // and 1.5.0 give latest 2.0.0-beta and latestStable 1.5.0.
                    if (latest is null || thisvers > latest) latest = thisvers;
                    if (!thisvers.IsPrerelease && (latestStable is null || thisvers > latestStable)) latestStable = thisvers;
                    var normalVersion = thisvers.ToNormalizedUniqueString();
                    // The requested version string must equal the normalized form, ignoring case,
                    // to be picked, and entries without metadata never replace a match.
                    if (thisMetadata is not null && normalVersion.Equals(packageVersion, StringComparison.OrdinalIgnoreCase)) metadata = thisMetadata;
                    await DB.RMetadata_SetPackageVersionAsync(
                        provider.RMetadataProvider_Id,
                        packageName.Id,
                        normalVersion,
                        Persistence.SerializeToPersistedObjectXml(thisMetadata is null ? new RPackageInfo() { VersionOnly = true } : new RPackageInfo()
                        {
                            Listed = thisMetadata.Listed,
                            Deprecated = thisMetadata.Deprecated,
                            DeprecatedReason = thisMetadata.DeprecatedReason,
                            Licenses = (thisMetadata.License as PackageLicenseDeclaration.Spdx)?.SpdxCodes,
                        })
                    );
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside any fetch iterator, such as a failed version parse, as
                // well as database write failures surface here.
                log.LogWarning($"Unexpected error fetching metadata for {packageName}: {ex.Message}");
                return (null, null);
            }

            // Metadata is only set inside the loop, so when no version was yielded this returns
            // (null, null) and no package row is written.
            if (latest is null) // indicates nothing was found
            {
                return (null, metadata);
            }
            
            // The package row records the search time, the "S" code and the highest and highest
            // stable versions; latestStable is null when every version is a prerelease.
            await DB.RMetadata_SetPackageAsync(provider.RMetadataProvider_Id, packageName.Id, DateTime.UtcNow, "S", latest.ToNormalizedUniqueString(), latestStable?.ToNormalizedUniqueString());
                
            return (latest.ToNormalizedUniqueString(), metadata);

        }
        /// <summary>
        /// The first project-info entry carries details for the requested version, and if it is
        /// missing nothing is yielded, not even the release list.
        /// </summary>
        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchPypiRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, string packageVersion, ILogSink log)
        {
            var connector = new PypiConnector(provider.Url_Text);
            var info = await connector.GetWarehouseProjectInfoAsync(packageName.Name, packageVersion, default);
            var version = info?.FirstOrDefault();
            if (version == null)
                yield break;

            yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(version.Version, new RemotePackageMetadata { Listed = version.Listed, Deprecated = version.Deprecated, DeprecatedReason = version.DeprecationReason, License = version.LicenseDeclaration });

            foreach (var v in await connector.GetWarehouseReleasesAsync(packageName.Name, default) ?? [])
            {
                // Unparseable release strings are skipped, and so is the version already yielded,
                // so its detailed cache row is not overwritten by a version-only one.
                if (PackageVersion<PypiVersion>.TryParse(v, null, out var pversion) && version.Version != pversion)
                    yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(pversion, null);
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchPubRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new PubConnector(provider.Url_Text);
            await foreach (var item in connector.GetPackagesAsync(packageName))
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Listed = item.Listed, Deprecated = item.Deprecated, DeprecatedReason = item.DeprecationReason, License = item.LicenseDeclaration});
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchMavenRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, string packageVersion, ILogSink log)
        {
            // The POM gives details only for the requested version, with fixed Listed true and
            // Deprecated false values; every other Maven version is version-only.
            var connector = new Maven2Connector(provider.Url_Text);
            var pom = await connector.GetPomFileAsync(new(packageName, packageVersion));
            if (pom != null)
                yield return new(pom.Version, new RemotePackageMetadata { License = pom.LicenseDeclaration, Deprecated = false, Listed = true});

            // The metadata path joins the group, with dots turned into slashes, and the name; for
            // example group org.example and name lib give "org/example/lib", and a null group
            // gives "/lib".
            var metadata = await connector.GetMetadataXmlAsync(packageName.Group?.Replace('.', '/') + "/" + packageName.Name, CancellationToken.None);
            if (metadata == null)
                yield break;

            // The requested version also appears in this list; it is skipped when the POM entry was
            // already yielded, so its detailed row is not replaced by a version-only one.
            IEnumerable<PackageVersion<Maven2Version>> versions = (from v in metadata?.Root?.Element("versioning")?.Element("versions")?.Elements("version") ?? [] where !string.IsNullOrEmpty(v?.Value) select PackageVersion<Maven2Version>.Parse(v.Value, null));
            foreach (var v in versions)
            {
                if (pom == null || v != pom.Version)
                    yield return new(v, null);
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchNpmRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new NpmConnector(provider.Url_Text);

            await foreach (var item in connector.GetPackagesAsync(packageName, null, default))
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Listed = item.Listed, Deprecated = item.Deprecated, DeprecatedReason = item.DeprecationReason, License = item.LicenseDeclaration });
            }
        }

        /// <summary>
        /// Each NuGet entry maps the V3 deprecation object onto the flat fields.
        /// </summary>
        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchNuGetRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new NuGetConnector(provider.Url_Text);

            await foreach (var item in connector.GetPackageMetadataV3Async(packageName.Name))
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new()
                {
                    Listed = item.Listed,
                    Deprecated = item.Deprecation?.Message is not null || item.Deprecation?.Reasons?.Count > 0,
                    DeprecatedReason = item.Deprecation?.Message ?? item.Deprecation?.Reasons?.FirstOrDefault(),
                    License = item.GetLicenseDeclaration(),
                });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchCargoRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new CargoConnector(provider.Url_Text);

            // The whole list is read before the first pair is yielded; there is no deprecation
            // reason, so it is stored as null while Deprecated may be set.
            var items = await connector.GetPackagesAsync(packageName).ToListAsync();
            foreach (var item in items)
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Deprecated = item.Deprecated, Listed = item.Listed, License = item.LicenseDeclaration });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchComposerRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new ComposerConnector(provider.Url_Text);

            // Only the license is mapped, so Listed and Deprecated stay null and
            // UpdateConnectorOriginPackageAsync never changes Composer flags.
            var items = await connector.GetManifestsAsync(packageName, null, default).ToListAsync();
            foreach (var item in items)
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { License = item.LicenseDeclaration });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchRubyGemsRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, string packageVersion, ILogSink log)
        {
            var connector = new RubyGemsConnector(provider.Url_Text);

            var items = await connector.GetPackagesAsync(packageName).ToListAsync();
            foreach (var item in items)
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Deprecated = item.Deprecated, Listed = item.Listed, License = item.LicenseDeclaration });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchCondaRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            // Conda needs a full connector record, so the configured connector with the "Conda"
            // feed type and the same URL as the provider is used; without one nothing is yielded.
            var connectorInfo = DB.Context.Default.Connectors_GetConnectors(null).FirstOrDefault(c => c.FeedType_Name == "Conda" && c.Connector_Url == provider.Url_Text);
            if (connectorInfo == null)
                yield break;

            var connector = new CondaConnector(connectorInfo);

            await foreach (var item in connector.GetPackagesAsync(packageName))
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Listed = item.Listed, Deprecated = item.Deprecated, DeprecatedReason = item.DeprecationReason, License = item.LicenseDeclaration });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchCranRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            // Same lookup as for Conda, matching the "CRAN" feed type name and the provider URL.
            var connectorInfo = DB.Context.Default.Connectors_GetConnectors(null).FirstOrDefault(c => c.FeedType_Name == "CRAN" && c.Connector_Url == provider.Url_Text);
            if (connectorInfo == null)
                yield break;

            var connector = new CranConnector(connectorInfo);

            await foreach (var item in connector.GetPackagesAsync(packageName))
            {
                yield return KeyValuePair.Create<PackageVersion, RemotePackageMetadata?>(item.Version, new RemotePackageMetadata { Listed = item.Listed, Deprecated = item.Deprecated, DeprecatedReason = item.DeprecationReason, License = item.LicenseDeclaration });
            }
        }

        private static async IAsyncEnumerable<KeyValuePair<PackageVersion, RemotePackageMetadata?>> FetchConanRemoteMetadataAsync(RMetadataProviders_Extended provider, PackageNameId packageName, ILogSink log)
        {
            var connector = new ConanConnector(provider.Url_Text);
            // Search results can include other recipes, so only those whose package name id equals
            // the requested one are kept.
            var releases = await connector.SearchRecipesAsync(packageName.Name).Where(r => r.ToPackageNameId() == packageName).ToListAsync();
            if (releases.Count == 0)
                yield break;

            // The license is fetched once, for the highest parsed version, and applied to every
            // release, with None when the lookup returns null.
            var latest = releases.MaxBy(i => PackageVersion<ConanVersion>.Parse(i.Version, null))!;

            var license = await connector.GetPackageLicenseAsync(latest);
            foreach (var release in releases)
                yield return new(PackageVersion<ConanVersion>.Parse(release.Version, null), new RemotePackageMetadata { License = license ?? new PackageLicenseDeclaration.None()});
        }

        /// <summary>
        /// Returns the first provider whose type matches case-insensitively and whose name patterns
        /// accept the readable name, so provider order decides between overlapping patterns.
        /// </summary>
        private static RMetadataProviders_Extended? GetProvider(PackageVersionId version)
        {
            var providers = RMetadataMan.providers.Value;
            return providers.FirstOrDefault(p => p.PackageType_Name.Equals(version.Name.Type, StringComparison.OrdinalIgnoreCase) && p.RMetadataProvider_Configuration.Value.MatchesPatterns(version.Name.ToReadableName()));
        }

        /// <summary>
        /// Uses exact, case-sensitive URL equality and no name-pattern check; callers that need the
        /// patterns check them separately.
        /// </summary>
        private static RMetadataProviders_Extended? GetProvider(string sourceUrl)
        {
            var providers = RMetadataMan.providers.Value;
            return providers.FirstOrDefault(p => p.Url_Text == sourceUrl);
        }

        /// <summary>
        /// Both provider lookups read the list through this field; ResetProviderCache replaces it
        /// with a new instance built from the same database query.
        /// </summary>
        private static LazyCached<ImmutableArray<RMetadataProviders_Extended>> providers = new(() => ImmutableCollectionsMarshal.AsImmutableArray(DB.RMetadata_GetProviders().ToArray()));
        private static RemotePackageMetadata FromCache(RMetadataPackageVersions_Extended row)
        {
            var metadata = row.PackageInfo_Configuration?.Value ?? new RPackageInfo();

            return new()
            {
                Listed = metadata.Listed,
                Deprecated = metadata.Deprecated,
                DeprecatedReason = metadata.DeprecatedReason,
                License = metadata.Licenses?.Length switch
                {
                    > 0 => new PackageLicenseDeclaration.Spdx(metadata.Licenses),
                    _ => new PackageLicenseDeclaration.None()
                }
            };
        }

        /// <summary>
        /// Selects the version scheme for each feed type, for example Conda versions use
        /// PypiVersion and both Npm and Cargo use SemanticVersion2; feed types without a case,
        /// including null, throw NotImplementedException.
        /// </summary>
        internal static PackageVersion ParsePackageVersion(FeedType? type, string version)
        {
            return type switch
            {
                FeedType.NuGet => PackageVersion<Feeds.NuGet.NuGetVersion>.Parse(version, null),
                FeedType.Npm => PackageVersion<SemanticVersion2>.Parse(version, null),
                FeedType.Maven2 => PackageVersion<Maven2Version>.Parse(version, null),
                FeedType.Conda => PackageVersion<PypiVersion>.Parse(version, null),
                FeedType.RubyGems => PackageVersion<RubyGemVersion>.Parse(version, null),
                FeedType.Cran => PackageVersion<CranVersion>.Parse(version, null),
                FeedType.Cargo => PackageVersion<SemanticVersion2>.Parse(version, null),
                FeedType.Composer => PackageVersion<ComposerVersion>.Parse(version, null),
                FeedType.Conan => PackageVersion<ConanVersion>.Parse(version, null),
                _ => throw new NotImplementedException($"{type} not yet supported in RMetadata.")
            };
        }
        /// <summary>
        /// Call after providers change in the database so later lookups do not keep using the
        /// previously loaded list.
        /// </summary>
        public static void ResetProviderCache()
        {
            providers = new(() => ImmutableCollectionsMarshal.AsImmutableArray(DB.RMetadata_GetProviders().ToArray()));
        }
    }
}

/*
 * Picks feed-specific links, install instructions and usage instructions for the package pages,
 * and serves one download endpoint. Most calls look up a factory keyed on the feed's runtime type
 * and delegate to it. The factory map is built once, lazily, by reflecting over this class's
 * private nested types that derive from FeedUrlFactory<,>. Docker and asset feeds skip that lookup
 * and use the static helpers here instead. Instruction templates hold $-placeholders that the
 * per-package methods replace before yielding each entry. An AJAX method streams NuGet symbol
 * packages after checking the caller's download rights.
 */
using System.Reflection;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Apk.Packages;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Resources = Privobex.ProGet.WebApplication.Localization.FeedUrlProvider;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal static partial class FeedUrlProvider
    {
        /// <summary>
        /// Built by GetFactories on first use. Lazy&lt;T&gt; built from a factory delegate uses
        /// thread-safe execution by default, so concurrent first requests share one map.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<Type, IFeedUrlFactory>> factories = new(GetFactories);

        /// <summary>
        /// Like the other one-line delegators, this goes through GetFactory, which throws
        /// ArgumentException when the feed's exact type has no factory.
        /// </summary>
        public static ModalHyperLink GetAddPackageLink(Feed feed) => GetFactory(feed).GetAddPackageLink(feed);

        public static IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, CancellationToken cancellationToken = default) => GetFactory(package.Feed).GetPackageLinksAsync(package, cancellationToken);

        public static IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package) => GetFactory(package.Feed).GetPackageInstallInstructions(package);

        /// <summary>
        /// Docker and asset feeds are tested before the factory lookup, so those feed types need no
        /// registered factory.
        /// </summary>
        public static IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(Feed feed)
        {
            if (feed is DockerFeed df)
                return GetDockerInstallInstructionsByFeed(df);
            if (feed is AssetFeed af)
                return GetAssetInstallInstructionsByFeed(af);
            return GetFactory(feed).GetPackageInstallInstructionsByFeed(feed);
        }

        /// <summary>
        /// The Docker and asset helpers are synchronous iterators wrapped with ToAsyncEnumerable,
        /// so the cancellation token reaches only the factory path.
        /// </summary>
        public static IAsyncEnumerable<FeedUsageInstruction> GetFeedUsageInstructionsAsync(Feed feed, CancellationToken cancellationToken = default)
        {
            if (feed is DockerFeed df)
                return GetDockerFeedUsageInstructions(df).ToAsyncEnumerable();
            if (feed is AssetFeed af)
                return GetAssetFeedUsageInstructions(af).ToAsyncEnumerable();
            return GetFactory(feed).GetFeedUsageInstructionsAsync(feed, cancellationToken);
        }

        /// <summary>
        /// Fills the Docker template's placeholders for one tag. For example, repository
        /// "library/nginx", tag "1.25" and base URL "B/" turn the pull line into "docker pull
        /// B/library/nginx:1.25". Custom rows go through the same replacement.
        /// </summary>
        public static IEnumerable<PackageInstallInstructions> GetDockerTagInstallInstructions(DockerFeed feed, string repositoryName, string tag)
        {
            foreach (var installInstructions in GetDockerInstallInstructionsByFeed(feed))
            {
                // Mutating in place is fine because the iterator creates a fresh object for every
                // yielded item.
                installInstructions.Instruction = installInstructions.Instruction
                    .Replace("$RepositoryName", repositoryName)
                    .Replace("$TagName", tag)
                    .Replace("$RegistryBaseUrl", feed.ProGetBaseUrl);

                yield return installInstructions;
            }
        }

        public static IEnumerable<PackageInstallInstructions> GetAssetInstallInstructions(AssetFeed feed, string path)
        {
            foreach (var installInstructions in GetAssetInstallInstructionsByFeed(feed))
            {
                // Trimming again on each pass leaves the result the same. "/dir/file.zip/" becomes
                // "dir/file.zip".
                path = path.Trim('/');
                // Takes the last path segment as the file name: "dir/file.zip" gives "file.zip",
                // and an empty path gives "".
                var name = path.Split('/').LastOrDefault() ?? string.Empty;
                // EscapeUriString escapes characters such as spaces but keeps '/', so "my dir/a
                // b.txt" becomes "my%20dir/a%20b.txt" and stays a hierarchical URL path.
                installInstructions.Instruction = installInstructions.Instruction
                    .Replace("$Path", Uri.EscapeUriString(path))
                    .Replace("$Name", Uri.EscapeUriString(name));

                yield return installInstructions;
            }
        }

        public static ModalHyperLink GetAddFileLink(BrowsablePackageInfo package) => GetFactory(package.Feed).GetAddFileLink(package);

        /// <summary>
        /// Matches the exact runtime type. A subclass of a registered feed type finds no entry and
        /// falls through to the exception.
        /// </summary>
        private static IFeedUrlFactory GetFactory(Feed feed)
        {
            if (factories.Value.TryGetValue(feed.GetType(), out var factory))
                return factory;

            throw new ArgumentException("There is no FeedUrlFactory for the " + feed.GetType().Name + " feed type.");
        }
        /// <summary>
        /// GetNestedTypes returns only direct nested types, including those declared in other parts
        /// of this partial class. Types with no FeedUrlFactory&lt;,&gt; ancestor get an empty array
        /// and are dropped by the length check. The first generic argument, the feed type, becomes
        /// the key, and each factory is created once through its parameterless constructor.
        /// ToDictionary throws if two factories target the same feed type.
        /// </summary>
        private static IReadOnlyDictionary<Type, IFeedUrlFactory> GetFactories()
        {
            return typeof(FeedUrlProvider).GetNestedTypes(BindingFlags.NonPublic)
                .Where(t => !t.IsAbstract)
                .Select(t => new
                {
                    t,
                    Generics = GetGenericArgumentsFromAncestor(t, typeof(FeedUrlFactory<,>))
                })
                .Where(a => a.Generics?.Length == 2)
                .Select(a => new KeyValuePair<Type, IFeedUrlFactory>(a.Generics[0], (IFeedUrlFactory)Activator.CreateInstance(a.t)))
                .ToDictionary(p => p.Key, p => p.Value);
        }
        /// <summary>
        /// Returns the type arguments of the first matching generic ancestor, or an empty array,
        /// never null. For ApkUrlFactory, the first step up the chain is FeedUrlFactory&lt;ApkFeed,
        /// BrowsablePackageInfo&gt;, which gives [ApkFeed, BrowsablePackageInfo].
        /// </summary>
        private static Type[] GetGenericArgumentsFromAncestor(Type type, Type genericTypeDefinition)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (genericTypeDefinition == null)
                throw new ArgumentNullException(nameof(genericTypeDefinition));
            if (!genericTypeDefinition.IsGenericTypeDefinition)
                throw new ArgumentException("Not a generic type definition.", nameof(genericTypeDefinition));

            // Interface definitions are searched among all implemented interfaces. Only the first
            // match counts when several constructed forms exist.
            if (genericTypeDefinition.IsInterface)
            {
                return type.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericTypeDefinition)
                    .Select(i => i.GetGenericArguments())
                    .FirstOrDefault() ?? Type.EmptyTypes;
            }

            // Class definitions are found by walking the base-type chain, starting with the type
            // itself, until it ends at null.
            Type? currentType = type;
            do
            {
                if (currentType.IsGenericType && currentType.GetGenericTypeDefinition() == genericTypeDefinition)
                    return currentType.GetGenericArguments();

                currentType = currentType.BaseType;
            }
            while (currentType != null);

            return Type.EmptyTypes;
        }

        private sealed class ApkUrlFactory : FeedUrlFactory<ApkFeed, BrowsablePackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(ApkFeed feed) => new ModalHyperLink(AddApkPackagePage.BuildUrl(feed.FeedId), Resources.Debian.AddPackage);
            /// <summary>
            /// The links come from a synchronous local iterator, so the authorization checks run
            /// only when the caller enumerates.
            /// </summary>
            public override IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, CancellationToken cancellationToken)
            {
                return getPackageLinks().ToAsyncEnumerable();

                IEnumerable<A> getPackageLinks()
                {
                    // Delete is offered for local or cached packages. Status changes are offered
                    // only for local ones, and pull only for non-local ones, each behind its own
                    // permission check.
                    if (package.IsLocal || package.IsCached)
                    {
                        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_DeletePackages, package.Feed.FeedId))
                            yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString(), false, null), Resources.Debian.DeletePackage) { ID = "btnDelete" };
                    }
                    if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedPackage_ChangeStatus, package.Feed.FeedId))
                        yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Resources.NuGet.SetStatus) { ID = "btnUnlistPackage" };
                    if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_PullPackages, package.Feed.FeedId))
                        yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Resources.Ruby.PullToProGet) { ID = "btnPullToProGet" };
                }
            }
            /// <summary>
            /// The package name is HTML-encoded before substitution, with ?? "" covering a null
            /// result. The version string is computed once and inserted unchanged.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
            {
                var pkgVersion = package.Version.ToString();
                // The cast holds when the call comes through GetFactory, which picked this factory
                // because the feed's runtime type is ApkFeed.
                foreach (var instructions in GetPackageInstallInstructionsByFeed((ApkFeed)package.Feed))
                {
                    instructions.Instruction = instructions.Instruction
                        .Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "")
                        .Replace("$PackageVersion", pkgVersion);
                    yield return instructions;
                }
            }
            /// <summary>
            /// The built-in APK tab comes first and custom rows follow, flagged IsCustom. Name
            /// "curl" with version "8.5.0-r0" yields apk add "curl=8.5.0-r0".
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(ApkFeed feed)
            {
                yield return new PackageInstallInstructions
                {
                    Id = "apk",
                    Name = "APK",
                    Instruction = "```\napk add \"$PackageName=$PackageVersion\"\n```"
                };
                // The database query runs only when enumeration reaches this point, and again on
                // every enumeration.
                foreach (var custom in DB.Packages_GetInstallInstructions(feed.FeedId))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = custom.PackageInstallInstruction_Id.ToString(),
                        Name = custom.PackageInstallInstruction_Name,
                        Instruction = custom.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
            /// <summary>
            /// Unlike the package templates, feed values are interpolated here when the instruction
            /// is built, so no placeholders remain to replace.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(ApkFeed feed)
            {
                yield return new FeedUsageInstruction
                {
                    Id = "Integrate with APK",
                    Name = "Integrate with APK",
                    Instruction = $"To add the **{feed.FeedName}** repository:" +
                                  $"\n\n```\nwget -O \"/etc/apk/keys/{feed.FeedRsaKeyName}.rsa.pub\" {feed.PublicKeyUrl}" +
                                  $"\n\necho \"{feed.ProGetBaseUrl}\" >> /etc/apk/repositories\n```\n\nSee our {feed.DocsUrl()} documentation for more information."
                };
                foreach (var custom in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
                {
                    yield return new FeedUsageInstruction
                    {
                        Id = custom.FeedUsageInstruction_Id.ToString(),
                        Name = custom.FeedUsageInstruction_Name,
                        Instruction = custom.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }
        private sealed partial class BowerUrlFactory : FeedUrlFactory<BowerFeed, BrowsableBowerPackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(BowerFeed feed) => new ModalHyperLink(AddBowerPackagePage.BuildUrl(feed.FeedId), Resources.Bower.AddPackage) { ID = "btnAddPackage" };
            /// <summary>
            /// Local packages get edit and delete links. Non-local packages get a pull link only
            /// when the user may add packages to this feed.
            /// </summary>
            protected override IEnumerable<A> GetPackageLinks(BrowsableBowerPackageInfo package)
            {
                if (package.IsLocal)
                {
                    yield return new ModalHyperLink(CreateOrEditBowerPackagePage.BuildUrl(package.Feed.FeedId, package.Name), Resources.Bower.EditPackage) { ID = "btnEditPackage" };
                    yield return new ModalHyperLink(DeleteBowerPackagePage.BuildUrl(package.Feed.FeedId, package.Name), Resources.Bower.DeletePackage) { ID = "btnDelete" };
                }
                if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_AddPackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(PullBowerPackagePage.BuildUrl(package.Feed.FeedId, package.Name), Resources.Bower.PullToProGet) { ID = "btnPullToProGet" };
            }
            /// <summary>
            /// Substitutes the name into every tab, custom rows included.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsableBowerPackageInfo package)
            {
                foreach (var instructions in GetPackageInstallInstructionsByFeed(package.Feed))
                {
                    instructions.Instruction = instructions.Instruction.Replace("$PackageName", package.Name);
                    yield return instructions;
                }
            }
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(BowerFeed feed)
            {
                // Passing the placeholder itself into the localized caption lets the later
                // replacement fill the caption as well as the command.
                yield return new PackageInstallInstructions
                {
                    Id = Resources.Bower.InstallInstructions.Client.TabTitle.ToString(),
                    Name = Resources.Bower.InstallInstructions.Client.TabTitle.ToString(),
                    Instruction = $"{Resources.Bower.InstallInstructions.Client.Caption("$PackageName")}\n```\n{"bower install $PackageName"}\n```\n"
                };
                foreach (var custom in DB.Packages_GetInstallInstructions(feed.FeedId))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = custom.PackageInstallInstruction_Id.ToString(),
                        Name = custom.PackageInstallInstruction_Name,
                        Instruction = custom.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }

        /// <summary>
        /// A fixed documentation tab comes first, followed by any custom usage rows stored for the
        /// feed.
        /// </summary>
        private static IEnumerable<FeedUsageInstruction> GetDockerFeedUsageInstructions(DockerFeed feed)
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Docker CLI",
                Name = "Set Up Docker CLI",
                Instruction = $"See our {feed.DocsUrl()}  documentation for more information."
            };
            foreach (var custom in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = custom.FeedUsageInstruction_Id.ToString(),
                    Name = custom.FeedUsageInstruction_Name,
                    Instruction = custom.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
        /// <summary>
        /// Asset feeds have no built-in usage tab, so the result is empty when no custom rows
        /// exist.
        /// </summary>
        private static IEnumerable<FeedUsageInstruction> GetAssetFeedUsageInstructions(AssetFeed feed)
        {
            foreach (var custom in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = custom.FeedUsageInstruction_Id.ToString(),
                    Name = custom.FeedUsageInstruction_Name,
                    Instruction = custom.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// fullUrl keeps the $Path placeholder, and $Name serves as the output file name.
        /// GetAssetInstallInstructions fills both, so base "B/" and path "dir/f.zip" give
        /// "B/content/dir/f.zip".
        /// </summary>
        private static IEnumerable<PackageInstallInstructions> GetAssetInstallInstructionsByFeed(AssetFeed feed)
        {
            var fullUrl = feed.ProGetBaseUrl + "content/$Path";

            yield return new PackageInstallInstructions
            {
                Id = "URL",
                Name = "URL",
                Instruction = $"To download this asset, you can use [this link]({fullUrl}):\n```\n{fullUrl}\n```\n"
            };

            yield return new PackageInstallInstructions
            {
                Id = "cURL",
                Name = "cURL",
                Instruction = $"\n```\ncurl {fullUrl} --output \"$Name\" --user <user>:<password>\n```\n"
            };

            // Doubled braces in the interpolated string produce the literal braces of the
            // PowerShell hashtable. The credentials stay as <user>:<password> for the reader to
            // supply.
            yield return new PackageInstallInstructions
            {
                Id = "PowerShell",
                Name = "PowerShell",
                Instruction = $"\n```\nInvoke-WebRequest {fullUrl} -Headers @{{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>:<password>\"))}} -OutFile \"$Name\"\n```\n"
            };

            foreach (var custom in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = custom.PackageInstallInstruction_Id.ToString(),
                    Name = custom.PackageInstallInstruction_Name,
                    Instruction = custom.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
        /// <summary>
        /// The template keeps $RepositoryName, $TagName and $RegistryBaseUrl for
        /// GetDockerTagInstallInstructions to fill.
        /// </summary>
        private static IEnumerable<PackageInstallInstructions> GetDockerInstallInstructionsByFeed(DockerFeed feed)
        {
            yield return new PackageInstallInstructions
            {
                Id = "Docker Client",
                Name = "Docker Client",
                Instruction = "To pull $RepositoryName:$TagName from the docker client, run the following command:\n```\ndocker pull $RegistryBaseUrl$RepositoryName:$TagName\n```\n"
            };

            foreach (var custom in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = custom.PackageInstallInstruction_Id.ToString(),
                    Name = custom.PackageInstallInstruction_Name,
                    Instruction = custom.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Each missing query parameter is checked in order and produces a 400.
        /// </summary>
        [AjaxMethod]
        private static async Task DownloadNuGetSymbolPackage(AhHttpContext context)
        {
            if (!int.TryParse(context.Request.QueryString["feedId"], out int feedId))
                throw new HttpException(400, "Missing feed id.");
            // Privileges are checked as soon as the feed id is known, before any package parameter
            // is read.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Feed_DownloadPackages, feedId);

            var id = context.Request.QueryString["packageId"];
            if (string.IsNullOrEmpty(id))
                throw new HttpException(400, "Missing package id.");

            var version = context.Request.QueryString["packageVersion"];
            if (string.IsNullOrEmpty(version))
                throw new HttpException(400, "Missing package version.");

            // The feed and the stream are disposed when the method returns, after the response has
            // been sent.
            using var feed = NuGetFeed.GetNuGetFeed(feedId);
            // A null stream from the feed becomes a 404.
            using var stream = await feed.OpenSymbolPackageAsync(id, PackageVersion<NuGetVersion>.Parse(version)) ?? throw new HttpException(404, "Package not found.");
            // The download name is id, version and the .snupkg extension, for example
            // "Foo.1.0.0.snupkg".
            await context.Response.TransmitStreamAsync(stream, id + "." + version + ".snupkg", "application/zip");
        }
    }
}

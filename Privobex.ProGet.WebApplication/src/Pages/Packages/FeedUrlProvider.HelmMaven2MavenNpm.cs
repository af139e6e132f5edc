/*
 * Builds the action links and instruction text that package and feed pages show for Maven2, legacy
 * Maven and npm feeds, as nested factories over the shared FeedUrlFactory base inside the partial
 * FeedUrlProvider. Before yielding an action link, each factory checks the current user's right
 * for that task on that feed through WebUserContext, so a button appears only when the user may
 * perform it. Package install instructions come from built-in templates followed by the feed's
 * custom rows from DB. The package-level method then replaces the $PackageName, $PackageGroup and
 * $PackageVersion placeholders with HTML-encoded values. Feed usage instructions interpolate the
 * feed's API endpoint URL and docs link when they are created.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Helm.Packages;
using Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Npm.Packages;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Localization = Privobex.ProGet.WebApplication.Localization;
using System.Collections.Immutable;
using System.Web;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Packages;
using Privobex.ProGet.Feeds.Docker.Clients;
using System.Runtime.CompilerServices;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal static partial class FeedUrlProvider
    {
        private sealed partial class HelmUrlFactory : FeedUrlFactory<HelmFeed, BrowsablePackageInfo>
        {

        }

        /// <summary>
        /// Factory for Maven2 feeds. It works on the general BrowsablePackageInfo, so it casts
        /// package.Feed to Maven2Feed wherever feed-specific members are needed.
        /// </summary>
        private sealed class Maven2Factory : FeedUrlFactory<Maven2Feed, BrowsablePackageInfo>
        {
            /// <summary>
            /// Unlike the legacy Maven and npm add links, this link gets no ID.
            /// </summary>
            public override ModalHyperLink GetAddPackageLink(Maven2Feed feed) => new ModalHyperLink(AddMaven2ArtifactPage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Maven.AddArtifact);

            /// <summary>
            /// Yields the action buttons in a fixed order: delete, set status, pull. Each button
            /// appears only when both its package-state test and its permission check pass.
            /// </summary>
            public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // This is the only await in the method; every link below is computed
                // synchronously.
                await Task.CompletedTask;

                // Delete requires a local or cached package and the PromotePackages right on this
                // feed.
                if ((package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Maven.DeleteArtifact) { ID = "btnDelete" };

                // Status changes (listing or unlisting) are offered only for local packages.
                if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ListOrUnlistPackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus) { ID = "btnUnlistPackage" };

                // Pull is offered for anything not local, so a cached package can show both Delete
                // and Pull. For example, a cached artifact and a user holding both rights get
                // Delete and Pull but no Set Status.
                if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Download, package.Feed.FeedId))
                    yield return new ModalHyperLink(PullMaven2ArtifactsPage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Maven.PullToProGet) { ID = "btnPullToProGet" };
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
            {
                // The version string is computed once, outside the loop, and reused for every
                // instruction.
                string pkgVersion = package.Version.ToString();
                // The cast throws InvalidCastException if the package's feed is not a Maven2Feed.
                foreach (var inst in GetPackageInstallInstructionsByFeed((Maven2Feed)package.Feed))
                {
                    // Substitution runs on custom instructions too, so custom text can use the
                    // same placeholders. Values are HTML-encoded before insertion. For example,
                    // group org.example, name lib and version 1.2.0 turn the Gradle template into
                    // implementation 'org.example:lib:1.2.0'. Mutating inst is local to this call
                    // because the by-feed iterator builds new objects on each enumeration.
                    inst.Instruction = inst.Instruction
                        .Replace("$PackageName", HttpUtility.HtmlEncode(package.Name))
                        .Replace("$PackageGroup", HttpUtility.HtmlEncode(package.Group))
                        .Replace("$PackageVersion", HttpUtility.HtmlEncode(pkgVersion));

                    yield return inst;
                }
            }

            /// <summary>
            /// Yields the three built-in templates (dependency, plugin, Gradle) first, then the
            /// feed's custom instructions. The placeholders stay unreplaced here, so callers that
            /// need concrete text go through GetPackageInstallInstructions.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(Maven2Feed feed)
            {
                yield return new PackageInstallInstructions
                {
                    Id = "MavenDependency",
                    Name = "Maven Dependency",
                    Instruction = @"Add the following dependency to your pom.xml under the `project/dependencies` element:
```
<dependency>
    <groupId>$PackageGroup</groupId>
    <artifactId>$PackageName</artifactId>
    <version>$PackageVersion</version>
</dependency>
```
"
                };

                yield return new PackageInstallInstructions
                {
                    Id = "MavenPlugIn",
                    Name = "Maven Plugin",
                    Instruction = @"Add the following plugin to your pom.xml under the `project/build/plugins` element along with any additional configurations needed:
```
<plugin>
    <groupId>$PackageGroup</groupId>
    <artifactId>$PackageName</artifactId>
    <version>$PackageVersion</version>
</plugin>
```
"
                };

                yield return new PackageInstallInstructions
                {
                    Id = "Gradle",
                    Name = "Gradle Dependency",
                    Instruction = @"Add the following dependency to your build.gradle under the `dependencies` property:
```
implementation '$PackageGroup:$PackageName:$PackageVersion'
```
"
                };

                // Each custom row's Id is its database id as a string, and IsCustom marks it apart
                // from the fixed built-in ids.
                foreach (var inst in DB.Packages_GetInstallInstructions(feed.FeedId))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = inst.PackageInstallInstruction_Id.ToString(),
                        Name = inst.PackageInstallInstruction_Name,
                        Instruction = inst.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// These strings are interpolated when created, so the feed's ApiEndpointUrl and docs
            /// links are embedded directly. No placeholder replacement follows, and the
            /// instructions do not depend on any package.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(Maven2Feed feed)
            {
                // The repository id "proget" in distributionManagement must equal the server id in
                // settings.xml, because Maven matches on that id to pick the credentials.
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up Publishing",
                    Name = "Set Up Publishing",
                    Instruction = $@"To configure maven to publish your artifacts to ProGet, you will need to configure your project's `pom.xml` file to connect to ProGet.  To do this, you will need to add the following `distributionManagement` node right before the close of the `project` node.
```
<project>
    ...
    <distributionManagement>
        <repository>
            <id>proget</id>
            <name>ProGet</name>   
            <url>{feed.ApiEndpointUrl}</url>
            <layout>default</layout>
        </repository>
    </distributionManagement>
</project>
```

**Note:** If your feed requires authentication to push artifacts, you will also need to add a `server` in your {PrivobexDocsLink.MavenSettingsXml()}.

To do this, generate an API key in ProGet, then add the following `server` block under `settings/servers` in your `settings.xml`:
```
<settings>
    ...
    <servers>
        <server>
            <id>proget</id>
            <username>api</username>
            <password>«API_KEY_FROM_PROGET»</password>
        </server>
    </servers>
    ...
<settings>
```

See our {feed.DocsUrl()} documentation for more information."
                };

                // The mirror uses mirrorOf *, which sends every Maven repository request to this
                // feed. The profile also registers the same URL for plugins.
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up Mirroring",
                    Name = "Set Up Mirroring",
                    Instruction = $@"To configure Maven to pull all artifacts using your ProGet feed, you will need to modify your {PrivobexDocsLink.MavenSettingsXml()}.

First, you will need to add a ProGet profile to your `settings.xml` file.
```
<settings>
    ...
    <profiles>
        <profile>
            <id>proget</id>
            <properties>
                <distribution-repository>{feed.ApiEndpointUrl}</distribution-repository>
            </properties>
            <repositories>
                <repository>
                    <id>proget</id>
                    <url>{feed.ApiEndpointUrl}</url>
                    <snapshots><enabled>true</enabled></snapshots>
                    <releases><enabled>true</enabled></releases>
                </repository>
            </repositories>
            <pluginRepositories>
                <pluginRepository>
                    <id>proget</id>
                    <url>{feed.ApiEndpointUrl}</url>
                    <snapshots><enabled>true</enabled></snapshots>
                    <releases><enabled>true</enabled></releases>
                </pluginRepository>
            </pluginRepositories>
        </profile>
        ...
    <profiles>
    <activeProfiles>
        <activeProfile>ProGet</activeProfile>
        ...
    </activeProfiles>
    ...
</settings>
```

Next, you will need to add a mirror to your `settings.xml` to redirect all Maven requests to your ProGet feed.
```
<settings>
    ...
    <mirrors>
        <mirror>
            <id>proget</id>
            <name>ProGet</name>
            <url>{feed.ApiEndpointUrl}</url>
            <mirrorOf>*</mirrorOf>
        </mirror>
    </mirrors>
    ...
</settings>
```

See our {feed.DocsUrl()} documentation for more information."
                };

                // Custom usage instructions for the feed come after the built-in ones, mapped the
                // same way as custom install instructions.
                foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
                {
                    yield return new FeedUsageInstruction
                    {
                        Id = instruction.FeedUsageInstruction_Id.ToString(),
                        Name = instruction.FeedUsageInstruction_Name,
                        Instruction = instruction.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// Returns null for any package that is not local, so remote and cached artifacts get
            /// no add-file link.
            /// </summary>
            public override ModalHyperLink? GetAddFileLink(BrowsablePackageInfo package)
            {
                if (!package.IsLocal)
                    return null;

                return new ModalHyperLink(UploadMaven2ArtifactFilePage.BuildUrl(package), Localization.FeedUrlProvider.Maven.AddFile);
            }
        }

        /// <summary>
        /// Factory for legacy Maven feeds. It overrides the synchronous GetPackageLinks rather than
        /// the async variant. Its URLs carry the version as ToNormalizedUniqueString, while
        /// instruction text uses plain ToString.
        /// </summary>
        private sealed class MavenUrlFactory : FeedUrlFactory<MavenFeed, BrowsableMavenPackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(MavenFeed feed) => new ModalHyperLink(AddMavenArtifactPage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Maven.AddArtifact) { ID = "btnAddPackage" };

            protected override IEnumerable<A> GetPackageLinks(BrowsableMavenPackageInfo package)
            {
                // Delete here depends only on the PromotePackages right and has no local or cached
                // test, so it also shows for remote packages.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PromotePackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), Localization.FeedUrlProvider.Maven.DeleteArtifact) { ID = "btnAddPackage" };

                // Pull is offered only for non-local packages and requires the Download right on
                // the feed.
                if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Download, package.Feed.FeedId))
                    yield return new ModalHyperLink(PullMavenArtifactPage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), Localization.FeedUrlProvider.Maven.PullToProGet) { ID = "btnPullToProGet" };
            }

            /// <summary>
            /// package.Feed is passed straight through as the MavenFeed parameter, so no cast is
            /// needed here. The version's ToString runs once per instruction rather than once per
            /// call.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsableMavenPackageInfo package)
            {
                foreach (var inst in GetPackageInstallInstructionsByFeed(package.Feed))
                {
                    // Same HTML-encoded placeholder substitution as the Maven2 factory, also
                    // applied to custom instructions.
                    inst.Instruction = inst.Instruction
                        .Replace("$PackageName", HttpUtility.HtmlEncode(package.Name))
                        .Replace("$PackageGroup", HttpUtility.HtmlEncode(package.Group))
                        .Replace("$PackageVersion", HttpUtility.HtmlEncode(package.Version.ToString()));

                    yield return inst;
                }
            }

            /// <summary>
            /// Same built-in templates and ids as the Maven2 factory, followed by the feed's custom
            /// rows.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(MavenFeed feed)
            {
                yield return new PackageInstallInstructions
                {
                    Id = "MavenDependency",
                    Name = "Maven Dependency",
                    Instruction = @"Add the following dependency to your pom.xml under the `project/dependencies` element:
```
<dependency>
    <groupId>$PackageGroup</groupId>
    <artifactId>$PackageName</artifactId>
    <version>$PackageVersion</version>
</dependency>
```
"
                };

                yield return new PackageInstallInstructions
                {
                    Id = "MavenPlugIn",
                    Name = "Maven Plugin",
                    Instruction = @"Add the following plugin to your pom.xml under the `project/build/plugins` element along with any additional configurations needed:
```
<plugin>
    <groupId>$PackageGroup</groupId>
    <artifactId>$PackageName</artifactId>
    <version>$PackageVersion</version>
</plugin>
```
"
                };

                yield return new PackageInstallInstructions
                {
                    Id = "Gradle",
                    Name = "Gradle Dependency",
                    Instruction = @"Add the following dependency to your build.gradle under the `dependencies` property:
```
implementation '$PackageGroup:$PackageName:$PackageVersion'
```
"
                };

                foreach (var inst in DB.Packages_GetInstallInstructions(feed.FeedId))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = inst.PackageInstallInstruction_Id.ToString(),
                        Name = inst.PackageInstallInstruction_Name,
                        Instruction = inst.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// The only built-in usage entry is a pointer to the feed documentation. Any custom
            /// instructions follow it.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(MavenFeed feed)
            {
                yield return new FeedUsageInstruction
                {
                    Id = "Set Up Maven",
                    Name = "Set Up Maven",
                    Instruction = $"See our {feed.DocsUrl()}  documentation for more information."
                };

                foreach (var instruction in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
                {
                    yield return new FeedUsageInstruction
                    {
                        Id = instruction.FeedUsageInstruction_Id.ToString(),
                        Name = instruction.FeedUsageInstruction_Name,
                        Instruction = instruction.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// Always returns a link, whether or not the package is local. The add-file URL is
            /// built from feed id, group, name and the plain version string.
            /// </summary>
            public override ModalHyperLink GetAddFileLink(BrowsableMavenPackageInfo package)
            {
                return new ModalHyperLink(UploadMavenArtifactFilePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Maven.AddFile);
            }
        }

        private sealed partial class NpmUrlFactory : FeedUrlFactory<NpmFeed, BrowsablePackageInfo>
        {
            /// <summary>
            /// npm add-package link, given the ID btnAddPackage.
            /// </summary>
            public override ModalHyperLink GetAddPackageLink(NpmFeed feed) => new ModalHyperLink(AddNpmPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Npm.AddPackage) { ID = "btnAddPackage" };
        }
    }
}

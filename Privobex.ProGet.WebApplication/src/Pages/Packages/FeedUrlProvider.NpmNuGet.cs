/*
 * Builds the action links, install snippets and feed setup text that package pages show for npm
 * feeds and for NuGet-family feeds (NuGet, Chocolatey and PowerShell feed types). Each nested
 * factory fills the same FeedUrlFactory members. GetPackageLinksAsync yields links gated by the
 * current user's per-feed permissions and by the package's local and cached flags.
 * GetPackageInstallInstructionsByFeed yields templates that still contain the $PackageName and
 * $PackageVersion tokens, followed by the feed's stored custom instructions, and
 * GetPackageInstallInstructions fills those tokens for one package. Feed usage instructions follow
 * the same order: built-in text first, then the rows kept in the database for that feed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Npm;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Pages.Packages;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal static partial class FeedUrlProvider
    {
        /// <summary>
        /// Serves npm feeds; its link rules match the NuGet factory except that it also offers an
        /// Edit Tags link.
        /// </summary>
        private sealed class NpmUrlFactory : FeedUrlFactory<NpmFeed, BrowsablePackageInfo>
        {
            /// <summary>
            /// Links are yielded in a fixed order (download, delete, status, pull, then repackage
            /// and edit tags), so the page shows them in that order whenever permissions allow.
            /// </summary>
            public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                // The download control is awaited and yielded before any permission check, so
                // every caller gets at least this one link.
                yield return await GetDownloadControlAsync(package, package.DownloadUrl, Localization.FeedUrlProvider.Npm.DownloadPackage);

                // Delete needs the package to be cached or local; when both flags are true, the
                // cached wording wins because the label tests IsCached first.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_Delete, package.Feed.FeedId) && (package.IsCached || package.IsLocal))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString(), false), package.IsCached ? Localization.FeedUrlProvider.Npm.DeleteCachedPackage : Localization.FeedUrlProvider.Npm.DeletePackage) { ID = "btnDelete" };

                // Status changes are offered only for local packages, so a package that is only
                // visible through a connector never gets this link.
                if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_SetStatus, package.Feed.FeedId))
                    yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus) { ID = "btnUnlistPackage" };

                // canPull checks the connector permission, not CreatePackage, and is read only by
                // the repackage and edit-tags block below.
                var canPull = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedConnectors_Connect, package.Feed.FeedId);
                // This test is the exact negation of the IsLocal && !IsCached test below, so one
                // package can get the pull link or the repackage/edit-tags group but never both.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_CreatePackage, package.Feed.FeedId) && (!package.IsLocal || package.IsCached))
                    yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Npm.PullToProGet) { ID = "btnPullToProGet" };

                if (canPull && package.IsLocal && !package.IsCached)
                {
                    // Repackage also requires delete permission on top of canPull, so a user with
                    // connector rights alone sees only Edit Tags.
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_Delete, package.Feed.FeedId))
                        yield return new ModalHyperLink(RepackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), "Repackage Package") { ID = "btnRepackage" };

                    // Takes the combined GroupAndName instead of the separate Group and Name used
                    // by the delete and repackage URLs.
                    yield return new ModalHyperLink(Pages.Npm.Packages.EditNpmPackagePage.BuildUrl(package.Feed.FeedId, package.GroupAndName, package.Version.ToNormalizedUniqueString()), "Edit Tags") { ID = "btnEditTags" };
                }
            }
            /// <summary>
            /// Resolves the feed templates for one package; the npm name is GroupAndName and the
            /// version is Version.ToString(), not the normalized form used for NuGet.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
            {
                // The cast throws InvalidCastException when the package's feed is not an NpmFeed,
                // and it does so only once enumeration starts, because this is an iterator.
                foreach (var instruction in this.GetPackageInstallInstructionsByFeed((NpmFeed)package.Feed))
                {
                    // The same replacement runs on the custom database rows, so stored
                    // instructions can use these tokens too; each object is newly built by the
                    // iterator, so rewriting Instruction changes nothing shared.
                    instruction.Instruction = instruction.Instruction
                        .Replace("$PackageName", package.GroupAndName)
                        .Replace("$PackageVersion", package.Version.ToString());

                    yield return instruction;
                }
            }
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(NpmFeed feed)
            {
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.Npm.InstallInstructions.Console.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.Npm.InstallInstructions.Console.TabTitle.ToString(),
                    Instruction = $"{Localization.FeedUrlProvider.Npm.InstallInstructions.Console.Caption("$PackageName")}\n```\n{"npm install $PackageName@$PackageVersion"}\n```\n"
                };
                // The Yarn tab takes its caption from the Console entry; only its title and
                // command differ from the tab above.
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.Npm.InstallInstructions.Yarn.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.Npm.InstallInstructions.Yarn.TabTitle.ToString(),
                    Instruction = $"{Localization.FeedUrlProvider.Npm.InstallInstructions.Console.Caption("$PackageName")}\n```\n{"yarn add $PackageName@$PackageVersion"}\n```\n"
                };

                // Custom rows come after both built-in tabs, and the database query runs only when
                // enumeration reaches this loop.
                foreach (var t in Data.DB.Packages_GetInstallInstructions(feed.FeedId, null))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = t.PackageInstallInstruction_Id.ToString(),
                        Name = t.PackageInstallInstruction_Name,
                        Instruction = t.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// In this verbatim interpolated string, {{ENCODEDAPIKEY}} prints as the literal
            /// {ENCODEDAPIKEY} and "" prints as one quote, so the user sees placeholders to fill
            /// in; the endpoint URL is read through the IBrowsablePackageFeed interface.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(NpmFeed feed)
            {
                yield return new FeedUsageInstruction
                {
                    Id = "npm Client Setup",
                    Name = "npm Client Setup",
                    Instruction = $@"
Register the repository endpoint.
```
[~]$ npm config set registry {((IBrowsablePackageFeed)feed).ApiEndpointUrl}
```
To make {{ENCODEDAPIKEY}}, please encode the string in the format of ""api:{{APIKEY}}"" or ""{{USER NAME}}:{{USER PASSWORD}}"".
```
[~]$ npm config set _auth {{ENCODEDAPIKEY}}
[~]$ npm config set email {{email address}}
```

See our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information.
"
                };

                // Scoped variant of the setup above; {SCOPE} stays a literal placeholder, and
                // always-auth is set only for that scope.
                yield return new FeedUsageInstruction
                {
                    Id = "npm Scoped Setup",
                    Name = "npm Scoped Setup",
                    Instruction = $@"
Register the scoped repository endpoint.
```
[~]$ npm config set @{{SCOPE}}:registry {((IBrowsablePackageFeed)feed).ApiEndpointUrl}
```
To make {{ENCODEDAPIKEY}}, please encode the string in the format of ""api:{{APIKEY}}"" or ""{{USER NAME}}:{{USER PASSWORD}}"".
```

[~]$ npm config set @{{SCOPE}}:always-auth true
[~]$ npm config set @{{SCOPE}}:_auth {{ENCODEDAPIKEY}}
[~]$ npm config set @{{SCOPE}}:email {{email address}}
```

See our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information.
"
                };

                // Custom usage rows stored for this feed follow the two built-in npm entries.
                foreach (var t in Data.DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId, null))
                {
                    yield return new FeedUsageInstruction
                    {
                        Id = t.FeedUsageInstruction_Id.ToString(),
                        Name = t.FeedUsageInstruction_Name,
                        Instruction = t.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }

        /// <summary>
        /// One factory covers the NuGet, Chocolatey and PowerShell feed types and branches on
        /// FeedType wherever their commands differ.
        /// </summary>
        private sealed class NuGetUrlFactory : FeedUrlFactory<NuGetFeed, BrowsablePackageInfo>
        {
            /// <summary>
            /// Builds the modal link to the add-package page for this feed; only the NuGet factory
            /// here defines this member.
            /// </summary>
            public override ModalHyperLink GetAddPackageLink(NuGetFeed feed)
            {
                return new ModalHyperLink(AddNuGetPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.NuGet.AddPackage) { ID = "btnAddPackage" };
            }
            /// <summary>
            /// Same link rules as the npm factory, but the local non-cached group holds only
            /// Repackage.
            /// </summary>
            public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                // Awaited first and yielded unconditionally, as in the npm factory.
                yield return await GetDownloadControlAsync(package, package.DownloadUrl, Localization.FeedUrlProvider.NuGet.DownloadPackage);

                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_Delete, package.Feed.FeedId) && (package.IsCached || package.IsLocal))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString(), false), package.IsCached ? Localization.FeedUrlProvider.NuGet.DeleteCachedPackage : Localization.FeedUrlProvider.NuGet.DeletePackage) { ID = "btnDelete" };

                if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_SetStatus, package.Feed.FeedId))
                    yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus) { ID = "btnUnlistPackage" };

                var canPull = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedConnectors_Connect, package.Feed.FeedId);
                // On NuGet the pull link is offered when the package is not local or is cached,
                // the same condition as the npm factory.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_CreatePackage, package.Feed.FeedId) && (!package.IsLocal || package.IsCached))
                    yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.PullToProGet) { ID = "btnPullToProGet" };

                // Unlike npm, this group yields nothing when the user lacks delete permission,
                // because Repackage is its only link.
                if (canPull && package.IsLocal && !package.IsCached)
                {
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedManage_Delete, package.Feed.FeedId))
                        yield return new ModalHyperLink(RepackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), "Repackage Package") { ID = "btnRepackage" };
                }
            }
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
            {
                // The cast fails at enumeration time if the package's feed is not a NuGetFeed.
                foreach (var instruction in this.GetPackageInstallInstructionsByFeed((NuGetFeed)package.Feed))
                {
                    // For Name "Foo", version 1.2.0 and a NuGet feed, the client tab becomes
                    // "nuget install Foo -Version 1.2.0 -Source" followed by the endpoint URL;
                    // Chocolatey tabs get "--version" and "--source" instead.
                    instruction.Instruction = instruction.Instruction
                        .Replace("$PackageName", package.Name)
                        .Replace("$PackageVersion", package.Version.ToNormalizedUniqueString());

                    yield return instruction;
                }
            }
            /// <summary>
            /// Builds the shared argument string once; the feed URL is written in now, while the
            /// name and version stay as tokens for later substitution.
            /// </summary>
            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(NuGetFeed feed)
            {
                var feedType = feed.FeedType;

                var args = new StringBuilder();

                args.Append("$PackageName");
                args.Append(' ');
                // Chocolatey takes lowercase double-dash flags; every other feed type gets the
                // PowerShell-style -Version and -Source.
                if (feedType == FeedType.Chocolatey)
                {
                    args.Append("--version ");
                }
                else
                {
                    args.Append("-Version ");
                }
                args.Append("$PackageVersion");
                args.Append(' ');
                // Same feed-type split as the version flag above, so both flags of one command
                // always use the same style.
                if (feedType == FeedType.Chocolatey)
                {
                    args.Append("--source ");
                }
                else
                {
                    args.Append("-Source ");
                }
                // The endpoint URL comes from the NuGetFeed itself, so no cast to
                // IBrowsablePackageFeed is needed here.
                args.Append(feed.ApiEndpointUrl);

                // NuGet feeds get three tabs in order: nuget.exe, Package Manager Console and a
                // PackageReference line; only the first two use args.
                if (feedType == FeedType.NuGet)
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.Caption("$PackageName")}\n```\n{"nuget install " + args.ToString()}\n```\n"
                    };

                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.Console.Caption("$PackageName")}\n```\n{"Install-Package " + args.ToString()}\n```\n"
                    };

                    // The PackageReference snippet ignores args and relies only on the two tokens,
                    // so no source URL appears in it.
                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.PackageReference.Caption}\n```\n{"<PackageReference Include=\"$PackageName\" Version=\"$PackageVersion\" />"}\n```\n"
                    };
                }
                else if (feedType == FeedType.Chocolatey)
                {
                    // Chocolatey gets a single tab whose command is choco install plus the
                    // double-dash arguments built above.
                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.Chocolatey.Caption("$PackageName")}\n```\n{"choco install " + args.ToString()}\n```\n"
                    };
                }
                else if (feedType == FeedType.PowerShell)
                {
                    // This Install-Module command names the repository by FeedName, the same name
                    // the next tab registers with Register-PSRepository, so the two snippets work
                    // as a pair; args is not used for PowerShell.
                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellModule.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellModule.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.Caption("$PackageName")}\n```\n{"Install-Module -Name " + "\"$PackageName\" -RequiredVersion \"$PackageVersion\" -Repository \"" + feed.FeedName + "\""}\n```\n"
                    };

                    // The registration command is fully resolved here and holds no tokens, so the
                    // substitution step leaves it unchanged.
                    yield return new PackageInstallInstructions
                    {
                        Id = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.TabTitle.ToString(),
                        Name = Localization.FeedUrlProvider.NuGet.InstallInstructions.PowerShellRepository.TabTitle.ToString(),
                        Instruction = $"{Localization.FeedUrlProvider.NuGet.InstallInstructions.Client.Caption(feed.FeedName)}\n```\n{$"Register-PSRepository -Name \"{feed.FeedName}\" -SourceLocation \"{feed.ApiEndpointUrl}\""}\n```\n"
                    };
                }

                // Any feed type not matched above yields only these custom rows.
                foreach (var t in Data.DB.Packages_GetInstallInstructions(feed.FeedId, null))
                {
                    yield return new PackageInstallInstructions
                    {
                        Id = t.PackageInstallInstruction_Id.ToString(),
                        Name = t.PackageInstallInstruction_Name,
                        Instruction = t.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// Built-in setup text depends on FeedType, and at most one built-in entry is yielded
            /// before the custom rows.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(NuGetFeed feed)
            {
                var feedType = feed.FeedType;

                if (feedType == FeedType.NuGet)
                {
                    // The Visual Studio steps embed the feed's endpoint URL and a tutorial link
                    // taken from PrivobexDotComLinks.
                    yield return new FeedUsageInstruction
                    {
                        Id = "Set Up Visual Studio",
                        Name = "Set Up Visual Studio",
                        Instruction = $"To configure Visual Studio to use this NuGet feed:\n1. Go to _Tools > NuGet Package Manager > Package Manager Settings > Package Sources_\n2. Add a new package source by clicking the \"+\" icon in the upper right corner\n3. Enter a name and set the source URL to {((IBrowsablePackageFeed)feed).ApiEndpointUrl}\n4. Click the _Update_ button to the right of the source URL\n\nOnce you've done that, you can install packages from this feed instead of the public gallery. Check the {PrivobexDotComLinks.NuGetTutorial("Getting Started with NuGet Feeds in ProGet and Visual Studio Tutorial")} to learn more.\n\nSee our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information.",
                        IsCustom = false
                    };
                }
                else if (feedType == FeedType.PowerShell)
                {
                    // This uses the same Register-PSRepository command as the PowerShell install
                    // tab, so following either registers the same repository name.
                    yield return new FeedUsageInstruction
                    {
                        Id = "Set Up PowerShell",
                        Name = "Set Up PowerShell",
                        Instruction = $"To configure PowerShell to use this PowerShell feed, open a PowerShell prompt and run the following command:\n```\nRegister-PSRepository -Name \"{feed.FeedName}\" -SourceLocation \"{((IBrowsablePackageFeed)feed).ApiEndpointUrl}\"\n```\n\nSee our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information.",
                        IsCustom = false
                    };
                }
                else if (feedType == FeedType.Chocolatey)
                {
                    // Chocolatey gets no setup commands, only the documentation link.
                    yield return new FeedUsageInstruction
                    {
                        Id = "Set Up Chocolatey",
                        Name = "Set Up Chocolatey",
                        Instruction = $"See our {FeedDocsExtensions.DocsUrl(feed)}  documentation for more information.",
                        IsCustom = false
                    };
                }

                // Custom usage rows are yielded for every feed type, after any built-in entry.
                foreach (var t in Data.DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId, null))
                {
                    yield return new FeedUsageInstruction
                    {
                        Id = t.FeedUsageInstruction_Id.ToString(),
                        Name = t.FeedUsageInstruction_Name,
                        Instruction = t.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }
    }
}

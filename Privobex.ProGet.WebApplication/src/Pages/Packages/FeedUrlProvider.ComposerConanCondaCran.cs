/*
 * Builds the add-package links, per-package action links and markdown setup and install
 * instructions that package and feed pages show for Conan, Conda and CRAN feeds. Each feed type
 * has a factory derived from a generic base, and the base implements IFeedUrlFactory by casting
 * the untyped Feed or BrowsablePackageInfo to the factory's own type and forwarding the call.
 * Install instructions come from GetPackageInstallInstructionsByFeed, which yields built-in
 * templates holding $-placeholders followed by custom rows read from the database.
 * GetPackageInstallInstructions then fills in those placeholders for one package. Package links
 * are produced synchronously and wrapped as async by the base, unless a factory overrides the
 * async method itself, as the CRAN factory does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Conan.Packages;
using Privobex.ProGet.WebApplication.Pages.Conda.Packages;
using Privobex.ProGet.WebApplication.Pages.Cran.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using PackageInstallInstructions = Privobex.ProGet.Feeds.PackageInstallInstructions;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal static partial class FeedUrlProvider
    {
        private sealed partial class ComposerUrlFactory : FeedUrlFactory<ComposerFeed, BrowsablePackageInfo>
        {
        }

        /// <summary>
        /// Conan factory: the Add Package link text is a literal string, and the only package
        /// action is deletion, so a package that is neither local nor cached gets an empty link
        /// list.
        /// </summary>
        private sealed class ConanUrlFactory : FeedUrlFactory<ConanFeed, BrowsablePackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(ConanFeed feed)
            {
                return new ModalHyperLink(AddConanPackagePage.BuildUrl(feed.FeedId), "Add Package");
            }

            protected override IEnumerable<A> GetPackageLinks(BrowsablePackageInfo package)
            {
                // Both conditions must hold: the package must be stored locally or in the cache,
                // and the current user must have the delete task for this particular feed. The
                // delete URL carries the plain Version.ToString() form.
                if ((package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Debian.DeletePackage)
                    {
                        ID = "btnDelete"
                    };
            }

            /// <summary>
            /// Yields the built-in setup instruction first and then any custom ones, so the
            /// built-in entry always comes first on the page. The cast to StandardPackageFeed is
            /// only there to reach ApiEndpointUrl, which becomes the remote URL, while the feed
            /// name becomes the remote name.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(
              ConanFeed feed)
            {
                yield return new FeedUsageInstruction()
                {
                    Id = "Set Up Conan",
                    Name = "Set Up Conan",
                    Instruction = string.Format("To configure Conan to use this feed, execute the following command:\n```\nconan remote add {0} {1}\n```\nNote that if you are using a self-signed certificate with HTTPS, you must also add the `--insecure` argument.", feed.FeedName, ((StandardPackageFeed<FeedPackageVersions_Extended, ConanVersion, ConanConnector>) feed).ApiEndpointUrl)
                };
                // The custom rows are looked up by feed id with no second key. Each row becomes a
                // new object flagged IsCustom, keeping its database id as the Id string.
                foreach (FeedUsageInstructions i in DB.FeedUsageInstructions_GetUsageInstructions(new int?(feed.FeedId), new int?()))
                {
                    yield return new FeedUsageInstruction()
                    {
                        Id = i.FeedUsageInstruction_Id.ToString(),
                        Name = i.FeedUsageInstruction_Name,
                        Instruction = i.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(
              BrowsablePackageInfo package)
            {
                // Calculated once because the version is the same for every instruction in the
                // loop.
                string pkgVersion = package.Version.ToString();
                // GetPackageInstallInstructionsByFeed is an iterator that creates new objects on
                // every enumeration, so overwriting i.Instruction below changes only this call's
                // copies, never a shared template.
                foreach (PackageInstallInstructions i in this.GetPackageInstallInstructionsByFeed((ConanFeed) package.Feed))
                {
                    // Builds the Conan user/channel suffix from the group. For example, group
                    // "user" becomes "@user/_", "user/stable" stays "@user/stable", and a null or
                    // empty group is left as it is, so $PackageNS is replaced with nothing.
                    string str = package.Group;
                    if (!string.IsNullOrEmpty(str))
                    {
                        if (str.IndexOf('/') < 0)
                            str += "/_";
                        str = "@" + str;
                    }
                    // Custom database instructions go through the same replacement, so they can
                    // use the same placeholders. Only the name is HTML-encoded, and the ?? guards
                    // against a null encode result. For example, name zlib, version 1.2.13 and
                    // group user/stable give "zlib/1.2.13@user/stable".
                    i.Instruction = i.Instruction.Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "").Replace("$PackageVersion", pkgVersion).Replace("$PackageNS", str);
                    yield return i;
                }
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(
              ConanFeed feed)
            {
                // The templates are returned unfilled when this method is called directly for a
                // feed. The placeholders are filled only through GetPackageInstallInstructions.
                yield return new PackageInstallInstructions()
                {
                    Id = "conanfiletxt",
                    Name = "conanfile.txt",
                    Instruction = "If using `conanfile.txt`, add the following line to the `[requires]` section:\n```\n$PackageName/$PackageVersion$PackageNS\n```"
                };
                yield return new PackageInstallInstructions()
                {
                    Id = "conanfilepy",
                    Name = "conanfile.py",
                    Instruction = "If using `conanfile.py`, add the following to the Conan recipe class:\n```\ndef requirements(self):\n    self.requires(\"$PackageName/$PackageVersion$PackageNS\")\n```"
                };
                // Custom install instructions for the feed come after both built-in templates.
                // They are returned as raw text, and placeholder substitution is left to the
                // caller.
                foreach (Privobex.ProGet.Data.Tables.PackageInstallInstructions i in DB.Packages_GetInstallInstructions(new int?(feed.FeedId), new int?()))
                {
                    yield return new PackageInstallInstructions()
                    {
                        Id = i.PackageInstallInstruction_Id.ToString(),
                        Name = i.PackageInstallInstruction_Name,
                        Instruction = i.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }

        /// <summary>
        /// Conda factory: unlike the other two factories, its add link gets a fixed element ID and
        /// localized text, and it offers delete, status and pull actions depending on the package's
        /// origin.
        /// </summary>
        private sealed class CondaUrlFactory : FeedUrlFactory<CondaFeed, BrowsablePackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(CondaFeed feed)
            {
                return new ModalHyperLink(AddCondaPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Conda.AddPackage)
                {
                    ID = "btnAddPackage"
                };
            }

            /// <summary>
            /// Only the built-in entry is yielded here. No custom feed usage instructions are read
            /// from the database for Conda, and the feed's base URL serves as the channel URL.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(CondaFeed feed)
            {
                yield return new FeedUsageInstruction()
                {
                    Id = "Set Up Conda",
                    Name = "Set Up Conda",
                    Instruction = string.Format("To add the **{0}** repository to your local list of Conda channels:\n\n```\nconda config --add channels {1}\n```\n\nSee our {2}  documentation for more information.", feed.FeedName, feed.ProGetBaseUrl, FeedDocsExtensions.DocsUrl(feed))
                };
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
            {
                foreach (PackageInstallInstructions i in this.GetPackageInstallInstructionsByFeed((CondaFeed)package.Feed))
                {
                    // The name is inserted as-is, without the HTML encoding the Conan and CRAN
                    // factories apply, and there is no namespace placeholder. String.Replace
                    // replaces every occurrence, so a template may repeat $PackageName.
                    i.Instruction = i.Instruction.Replace("$PackageName", package.Name).Replace("$PackageVersion", package.Version.ToString());
                    yield return i;
                }
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(CondaFeed feed)
            {
                // This template uses $PackageName twice, once in the prose and once in the
                // command, and both are filled in.
                yield return new PackageInstallInstructions()
                {
                    Id = "conda",
                    Name = "conda",
                    Instruction = "To install $PackageName using conda, run the following command after adding the repo:\n```\nconda install $PackageName=$PackageVersion\n```\n"
                };
                foreach (Privobex.ProGet.Data.Tables.PackageInstallInstructions i in DB.Packages_GetInstallInstructions(new int?(feed.FeedId), new int?()))
                {
                    yield return new PackageInstallInstructions()
                    {
                        Id = i.PackageInstallInstruction_Id.ToString(),
                        Name = i.PackageInstallInstruction_Name,
                        Instruction = i.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// Three independent checks, so a single package can get up to three links, in the
            /// order delete, status, pull.
            /// </summary>
            protected override IEnumerable<A> GetPackageLinks(BrowsablePackageInfo package)
            {
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
                {
                    // The delete URL uses the normalized unique version string. If a package is
                    // flagged both cached and local, the cached label is the one shown.
                    if (package.IsCached || package.IsLocal)
                        yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToNormalizedUniqueString()), package.IsCached ? Localization.FeedUrlProvider.Conda.DeleteCachedPackage : Localization.FeedUrlProvider.Conda.DeletePackage)
                        {
                            ID = "btnDelete"
                        };
                }
                // Changing a package's listing status is offered only for packages stored locally
                // in the feed.
                if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ListUnlistPackage, package.Feed.FeedId))
                    yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                    {
                        ID = "btnUnlistPackage"
                    };
                // Pulling is offered whenever IsLocal is false, whatever IsCached says, provided
                // the user has the pull task for this feed.
                if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), Localization.FeedUrlProvider.Ruby.PullToProGet)
                    {
                        ID = "btnPullToProGet"
                    };
            }
        }

        /// <summary>
        /// CRAN factory: it overrides the async link method directly, because the download control
        /// has to be awaited. Its synchronous GetPackageLinks is never reached.
        /// </summary>
        private sealed class CranUrlFactory : FeedUrlFactory<CranFeed, BrowsablePackageInfo>
        {
            public override ModalHyperLink GetAddPackageLink(CranFeed feed)
            {
                return new ModalHyperLink(AddCranPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Debian.AddPackage);
            }

            public async override IAsyncEnumerable<A> GetPackageLinksAsync(
              BrowsablePackageInfo package,
              [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // The download link comes first and is yielded for every package without any
                // authorization check at this point.
                yield return await FeedUrlProvider.GetDownloadControlAsync(package, package.DownloadUrl, Localization.FeedUrlProvider.Npm.DownloadPackage);
                // Same delete rule as Conan: the package must be local or cached and the user must
                // hold the delete task for the feed.
                if ((package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Debian.DeletePackage)
                    {
                        ID = "btnDelete"
                    };
                if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ListUnlistPackage, package.Feed.FeedId))
                    yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), Localization.FeedUrlProvider.NuGet.SetStatus)
                    {
                        ID = "btnUnlistPackage"
                    };
                // Pull goes to the CRAN-specific page, which is given the feed id, the name and
                // the version string rather than the package object.
                if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, package.Feed.FeedId))
                    yield return new ModalHyperLink(PullCranPackagePage.BuildUrl(package.Feed.FeedId, package.Name, package.Version.ToString()), Localization.FeedUrlProvider.Ruby.PullToProGet)
                    {
                        ID = "btnPullToProGet"
                    };
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(
              BrowsablePackageInfo package)
            {
                // Calculated once outside the loop, since every instruction for this package uses
                // the same version.
                string pkgVersion = package.Version.ToString();
                foreach (PackageInstallInstructions i in this.GetPackageInstallInstructionsByFeed((CranFeed)package.Feed))
                {
                    // The built-in R template has no version placeholder, so the $PackageVersion
                    // replacement only affects custom instructions that contain it.
                    i.Instruction = i.Instruction.Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "").Replace("$PackageVersion", pkgVersion);
                    yield return i;
                }
            }

            public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(
              CranFeed feed)
            {
                // Installs by name only; the command does not pin a version.
                yield return new PackageInstallInstructions()
                {
                    Id = "R",
                    Name = "R",
                    Instruction = "```\ninstall.packages(\"$PackageName\")\n```"
                };
                foreach (Privobex.ProGet.Data.Tables.PackageInstallInstructions i in DB.Packages_GetInstallInstructions(new int?(feed.FeedId), new int?()))
                {
                    yield return new PackageInstallInstructions()
                    {
                        Id = i.PackageInstallInstruction_Id.ToString(),
                        Name = i.PackageInstallInstruction_Name,
                        Instruction = i.PackageInstallInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }

            /// <summary>
            /// The snippet copies R's repos option, points its "CRAN" entry at the feed's base URL
            /// and writes it back, leaving any other repositories as they are.
            /// </summary>
            public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(CranFeed feed)
            {
                yield return new FeedUsageInstruction()
                {
                    Id = "Integrate with R",
                    Name = "Integrate with R",
                    Instruction = "To set the **" + feed.FeedName + "** as the default CRAN repository, run this statement in R:\n\n```\nlocal({r <- getOption(\"repos\")\n    r[\"CRAN\"] <- \"" + feed.ProGetBaseUrl + "\" \n    options(repos=r)\n})\n```\n\nSee our " + FeedDocsExtensions.DocsUrl(feed) + " documentation for more information."
                };
                // Custom usage instructions for this feed follow the built-in R entry, each marked
                // IsCustom.
                foreach (FeedUsageInstructions i in DB.FeedUsageInstructions_GetUsageInstructions(new int?(feed.FeedId), new int?()))
                {
                    yield return new FeedUsageInstruction()
                    {
                        Id = i.FeedUsageInstruction_Id.ToString(),
                        Name = i.FeedUsageInstruction_Name,
                        Instruction = i.FeedUsageInstruction_Instructions,
                        IsCustom = true
                    };
                }
            }
        }

        private abstract partial class FeedUrlFactory<TFeed, TPackageInfo> : IFeedUrlFactory
          where TFeed : Feed
          where TPackageInfo : BrowsablePackageInfo
        {
            public abstract ModalHyperLink GetAddPackageLink(TFeed feed);

            public abstract IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(
              TPackageInfo package);

            public abstract IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(
              TFeed feed);

            public abstract IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(TFeed feed);

            /// <summary>
            /// The explicit interface members cast to the factory's concrete types, so passing a
            /// feed or package of the wrong kind throws InvalidCastException.
            /// </summary>
            ModalHyperLink IFeedUrlFactory.GetAddPackageLink(Feed feed)
            {
                return this.GetAddPackageLink((TFeed) feed);
            }

            IAsyncEnumerable<A> IFeedUrlFactory.GetPackageLinksAsync(
              BrowsablePackageInfo package,
              CancellationToken cancellationToken)
            {
                return this.GetPackageLinksAsync((TPackageInfo) package, cancellationToken);
            }

            /// <summary>
            /// Default for factories that override GetPackageLinksAsync instead. Because this is
            /// not an iterator, the exception is raised as soon as it is called.
            /// </summary>
            protected virtual IEnumerable<A> GetPackageLinks(TPackageInfo package)
            {
                throw new NotImplementedException();
            }

            public virtual IAsyncEnumerable<A> GetPackageLinksAsync(
              TPackageInfo package,
              CancellationToken cancellationToken)
            {
                // Wraps the synchronous iterator lazily, so the authorization checks in
                // GetPackageLinks run only when the consumer enumerates the result.
                return AsyncEnumerable.ToAsyncEnumerable(this.GetPackageLinks(package));
            }

            /// <summary>
            /// Null means no add-file link is shown. None of the factories in this file override
            /// it.
            /// </summary>
            public virtual ModalHyperLink GetAddFileLink(TPackageInfo package)
            {
                return null;
            }

            public virtual IAsyncEnumerable<FeedUsageInstruction> GetFeedUsageInstructionsAsync(
              TFeed feed,
              CancellationToken cancellationToken)
            {
                // Adapts the synchronous feed usage instructions, built-in entries first and then
                // custom ones, to the async interface without changing their order.
                return Privobex.EnumerableExtensions.ToAsyncEnumerable<FeedUsageInstruction>(this.GetFeedUsageInstructions(feed));
            }
        }
    }
}

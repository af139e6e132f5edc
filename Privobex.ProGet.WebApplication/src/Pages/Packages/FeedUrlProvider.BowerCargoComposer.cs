/*
 * Builds the download/manage links, install instructions and feed usage instructions that the
 * package and feed pages show for Bower, Cargo and Composer feeds. Each instruction list starts
 * with built-in Markdown templates and ends with rows read from the database for that feed, which
 * are marked IsCustom. Package-level install instructions reuse the feed-level list and fill in
 * the $PackageGroup, $PackageName and $PackageVersion placeholders, so database rows can use the
 * same placeholders. Package links come from an async stream: the download control first, then
 * delete, status and pull links, depending on whether the package is local or cached and on the
 * current user's rights for that feed.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Cargo.Packages;
using Privobex.ProGet.WebApplication.Pages.Composer.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class BowerUrlFactory : FeedUrlProvider.FeedUrlFactory<BowerFeed, BrowsableBowerPackageInfo>
    {
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(BowerFeed feed)
        {
            yield return new FeedUsageInstruction()
            {
                Id = "Integrate with Bower",
                Name = "Integrate with Bower",
                Instruction = $"\n To configure Bower to use the {((Feed)feed).FeedName} ProGet feed, add this registry to your [.bowerrc](http://bower.io/docs/config/) file:\n```\n{((Feed)feed).ProGetBaseUrl}\n```\n\nIf your feed does not allow anonymous access, you will need to supply credentials in the URL:\n```\n{Regex.Replace(((Feed)feed).ProGetBaseUrl, "^https?://", (MatchEvaluator)(m => m.Value + "user:password@"))}\n```\n\nSee our {feed.DocsUrl()}  documentation for more information.\n"
            };
            // Custom rows are looked up by this feed's id, with an empty second argument. They are
            // yielded in the order the database call returns them, after the built-in entry.
            foreach (Tables.FeedUsageInstructions customInstruction in DB.FeedUsageInstructions_GetUsageInstructions(new int?(((Feed)feed).FeedId), new int?()))
            {
                yield return new FeedUsageInstruction()
                {
                    Id = customInstruction.FeedUsageInstruction_Id.ToString(),
                    Name = customInstruction.FeedUsageInstruction_Name,
                    Instruction = customInstruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed class CargoUrlFactory : FeedUrlProvider.FeedUrlFactory<CargoFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// The download link is always yielded. The other links are added only when the package
        /// state and the user's per-feed rights allow them, so a user with no rights sees only the
        /// download.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(
            BrowsablePackageInfo package,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Each path segment is escaped on its own, and the version uses its normalized unique
            // form. For example, feed "rust", crate "serde" and version "1.0.0" give
            // /cargo/rust/crates/serde/1.0.0/download.
            yield return await FeedUrlProvider.GetDownloadControlAsync(package, 
                                                                        $"/cargo/{Uri.EscapeDataString(package.Feed.FeedName)}/crates/{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}/download", 
                                                                        "Download Crate");
            // Delete is offered only for packages that are local or cached. A package seen only
            // through a connector gets no delete link.
            if (package.IsLocal || package.IsCached)
            {
                // Rights are checked against this package's feed id, not globally. The delete URL
                // carries the version's ToString form, not the normalized form used for the
                // download.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, new int?(package.Feed.FeedId)))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, ((object)package.Version).ToString(), false, null), "Delete Crate")
                    {
                        ID = "btnDelete"
                    };
            }
            // Setting status is limited to local packages, even if the same package is also
            // cached.
            if (package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.SetPackageStatus, new int?(package.Feed.FeedId)))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), (object)Localization.FeedUrlProvider.NuGet.SetStatus)
                {
                    ID = "btnUnlistPackage"
                };
            // Pulling is offered for any non-local package, cached or not. Composer below also
            // offers it for cached local packages.
            if (!package.IsLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, new int?(package.Feed.FeedId)))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), (object)Localization.FeedUrlProvider.Ruby.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
        }

        /// <summary>
        /// Opens the add-crate modal for this feed's id.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(CargoFeed feed) => new ModalHyperLink(AddCargoPackagePage.BuildUrl(feed.FeedId), "Add Crate");

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(
          BrowsablePackageInfo package)
        {
            // Uses the version's ToString form, not the normalized string used in the download
            // URL.
            string pkgVersion = ((object)package.Version).ToString();
            // The cast through object throws if the package's feed is not a CargoFeed. Each
            // enumeration of the feed-level method builds new instruction objects, so changing
            // Instruction below does not touch results from other calls.
            foreach (PackageInstallInstructions installInstruction in GetPackageInstallInstructionsByFeed((CargoFeed)(object)package.Feed))
            {
                // Only the name is HTML-encoded; the version is inserted as is. A null encoded
                // name becomes an empty string. For example, "serde" and "1.0.0" turn the
                // Cargo.toml template into serde = "1.0.0". Custom rows get the same substitution.
                installInstruction.Instruction = installInstruction.Instruction.Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "").Replace("$PackageVersion", pkgVersion);
                yield return installInstruction;
            }
        }

        /// <summary>
        /// Called on its own for a feed, the placeholders stay literal. Three built-in templates
        /// come first, then the custom rows.
        /// </summary>
        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(
          CargoFeed feed)
        {
            yield return new PackageInstallInstructions()
            {
                Id = "Cargo.toml",
                Name = "Cargo.toml",
                Instruction = "Add this to the `[dependencies]` table in your `Cargo.toml`:\n\n```\n[dependencies]\n$PackageName = \"$PackageVersion\"\n```"
            };
            yield return new PackageInstallInstructions()
            {
                Id = "cargo add",
                Name = "cargo add",
                Instruction = "Add this to the `[dependencies]` table in your `Cargo.toml`:\n\n```\ncargo add $PackageName@$PackageVersion\n```\n\n" + "**Note**:  If you are using ProGet as an additional registry, you will need to specify the registry with the \"`--registry`\" argument."
            };
            // The feed's base URL is written into the text when the instruction is built, unlike
            // the per-package placeholders that are filled in later.
            yield return new PackageInstallInstructions()
            {
                Id = "cargo install",
                Name = "cargo install",
                Instruction = $"To build and install this as a Rust binary:\n\n```\ncargo install $PackageName@$PackageVersion --index {feed.ProGetBaseUrl}\n```\n\n*Optionally*: If the crate has multiple binaries, you can specify the binary to install using the `--bin` argument\n\n" + "**Note**:  If you specified ProGet in your `.cargo/config.toml`, use `--registry REGISTRY_NAME` in place of the `--index` argument."
            };
            // Same per-feed lookup as the usage instructions, but for install instructions.
            foreach (Tables.PackageInstallInstructions customInstruction in DB.Packages_GetInstallInstructions(new int?(((Feed)feed).FeedId), new int?()))
            {
                yield return new PackageInstallInstructions()
                {
                    Id = customInstruction.PackageInstallInstruction_Id.ToString(),
                    Name = customInstruction.PackageInstallInstruction_Name,
                    Instruction = customInstruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Both built-in texts prefix the base URL with "sparse+", which is Cargo's syntax for a
        /// sparse-protocol registry. Custom rows follow them.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(CargoFeed feed)
        {
            yield return new FeedUsageInstruction()
            {
                Id = "Set as a cargo proxy",
                Name = "Set as a cargo proxy",
                Instruction = (string)$"To proxy all cargo requests through the **{((Feed)feed).FeedName}** registry, you will need to edit your `.cargo/config.toml` and replace the crates.io vendor.\n\n```\n[source]\n\n[source.proget]\nregistry = \"sparse+{((Feed)feed).ProGetBaseUrl}\"\n\n[source.crates-io]\nreplace-with = \"proget\"\n```\n\nIt is not recommended to change the default registry unless your feed has a connector to crates.io.\n\nSee our {feed.DocsUrl()} documentation for more information."
            };
            // The doubled braces in this interpolated string produce literal braces, so the output
            // reads proget = {index = "sparse+<base url>" }.
            yield return new FeedUsageInstruction()
            {
                Id = "Add as a registry",
                Name = "Add as a registry",
                Instruction = (string)$"To add the **{((Feed)feed).FeedName}** registry as a cargo registry, you can either register it using an environment variable or by adding it to your `.cargo/config.toml` file.\n\nTo add this via an *environment variable*, you will add the following environment variable:\n```\nCARGO_REGISTRIES_PROGET_INDEX=sparse+{((Feed)feed).ProGetBaseUrl}\n```\n\nTo add this via the `.config/config.toml` file, you will add the following:\n```\n[registries]\nproget = {{index = \"sparse+{((Feed)feed).ProGetBaseUrl}\" }}\n\n[registry]\ndefault = \"proget\"\n```\n\nSee our {feed.DocsUrl()} documentation for more information."
            };
            foreach (Tables.FeedUsageInstructions customInstruction in DB.FeedUsageInstructions_GetUsageInstructions(new int?(((Feed)feed).FeedId), new int?()))
            {
                yield return new FeedUsageInstruction()
                {
                    Id = customInstruction.FeedUsageInstruction_Id.ToString(),
                    Name = customInstruction.FeedUsageInstruction_Name,
                    Instruction = customInstruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed partial class ComposerUrlFactory : FeedUrlProvider.FeedUrlFactory<ComposerFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Same link order as the Cargo factory, but without a set-status link. The delete label
        /// and the pull condition also differ.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(
            BrowsablePackageInfo package,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The package group is part of the path. For example, feed "php", group "monolog",
            // name "monolog" and version "3.5.0" give
            // /composer/php/download/monolog/monolog/3.5.0.zip.
            yield return await FeedUrlProvider.GetDownloadControlAsync(package, 
                                                                        $"/composer/{Uri.EscapeDataString(package.Feed.FeedName)}/download/{Uri.EscapeDataString(package.Group)}/{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}.zip", 
                                                                        "Download Package");
            if (package.IsLocal || package.IsCached)
            {
                // The label tells a cached copy apart from a local package, and both go to the
                // same delete page.
                if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePackages, new int?(package.Feed.FeedId)))
                    yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, ((object)package.Version).ToString(), false, null), package.IsCached ? "Delete Cached Package" : "Delete Package")
                    {
                        ID = "btnDelete"
                    };
            }
            // Unlike Cargo, a package that is both local and cached still gets a pull link. Only a
            // local package that is not cached gets none.
            if ((!package.IsLocal || package.IsCached) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PullPackages, new int?(package.Feed.FeedId)))
                yield return new ModalHyperLink(PullPackagePage.BuildUrl(package), (object)Localization.FeedUrlProvider.Ruby.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
        }

        /// <summary>
        /// Opens the add-package modal for this feed's id.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(ComposerFeed feed) => new ModalHyperLink(AddComposerPackagePage.BuildUrl(feed.FeedId), "Add Package");

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(
          BrowsablePackageInfo package)
        {
            // ToString form of the version, as in the Cargo factory.
            string pkgVersion = ((object)package.Version).ToString();
            foreach (PackageInstallInstructions installInstruction in GetPackageInstallInstructionsByFeed((ComposerFeed)(object)package.Feed))
            {
                // Group and name are HTML-encoded, and null results become empty strings. For
                // example, group "monolog", name "monolog" and version "3.5.0" give composer
                // require monolog/monolog:"3.5.0".
                installInstruction.Instruction = installInstruction.Instruction.Replace("$PackageGroup", HttpUtility.HtmlEncode(package.Group) ?? "").Replace("$PackageName", HttpUtility.HtmlEncode(package.Name) ?? "").Replace("$PackageVersion", pkgVersion);
                yield return installInstruction;
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(
          ComposerFeed feed)
        {
            // The two built-in templates differ only in the command prefix, and custom rows
            // follow.
            yield return new PackageInstallInstructions()
            {
                Id = "Composer require",
                Name = "Composer require",
                Instruction = "Add this to the dependency to your composer application or library\n\n```\ncomposer require $PackageGroup/$PackageName:\"$PackageVersion\"\n```"
            };
            yield return new PackageInstallInstructions()
            {
                Id = "php composer.phar require",
                Name = "php composer.phar require",
                Instruction = "Add this to the dependency to your composer application or library\n\n```\nphp composer.phar require $PackageGroup/$PackageName:\"$PackageVersion\"\n```"
            };
            // Custom install instructions for this feed are appended after the built-ins.
            foreach (Tables.PackageInstallInstructions customInstruction in DB.Packages_GetInstallInstructions(new int?(((Feed)feed).FeedId), new int?()))
            {
                yield return new PackageInstallInstructions()
                {
                    Id = customInstruction.PackageInstallInstruction_Id.ToString(),
                    Name = customInstruction.PackageInstallInstruction_Name,
                    Instruction = customInstruction.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Both built-in texts register the feed as a global Composer repository named "proget".
        /// The proxy variant also turns off packagist.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(
          ComposerFeed feed)
        {
            yield return new FeedUsageInstruction()
            {
                Id = "Set as a composer proxy",
                Name = "Set as a composer proxy",
                Instruction = (string)$"To proxy all composer requests through the **{((Feed)feed).FeedName}** repository to composer, you will need to run the following commands:\n\n```\ncomposer config repositories.proget -g \"composer\" \"{((Feed)feed).ProGetBaseUrl}\"\ncomposer config -g repo.packagist false\n```\n\n**Note:** You can also use `php composer.phar` or `composer` for these commands.\n\nSee our {feed.DocsUrl()} documentation for more information."
            };
            yield return new FeedUsageInstruction()
            {
                Id = "Add as a repository",
                Name = "Add as a repository",
                Instruction = (string)$"To add the **{((Feed)feed).FeedName}** repository to composer, you will need to run the following commands:\n\n```\ncomposer config repositories.proget -g \"composer\" \"{((Feed)feed).ProGetBaseUrl}\"\n```\n\n**Note:** You can also use `php composer.phar` or `composer` for these commands.\n\nSee our {feed.DocsUrl()} documentation for more information."
            };
            // Custom usage instructions for this feed come after the two built-ins.
            foreach (Tables.FeedUsageInstructions customInstruction in DB.FeedUsageInstructions_GetUsageInstructions(new int?(((Feed)feed).FeedId), new int?()))
            {
                yield return new FeedUsageInstruction()
                {
                    Id = customInstruction.FeedUsageInstruction_Id.ToString(),
                    Name = customInstruction.FeedUsageInstruction_Name,
                    Instruction = customInstruction.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }
}

/*
 * Builds the page controls and instruction text for two kinds of feed: universal-package feeds and
 * Terraform module feeds. Install instructions come in two stages. The ByFeed methods yield
 * templates that contain placeholder tokens such as $PackageFullName or $Namespace. The
 * per-package methods then replace those tokens with the package's values before yielding each
 * template. In every list the built-in entries come first and the feed's custom database entries
 * follow. All of these sequences are lazy iterators, so database reads and authorization checks
 * only run as the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Terraform.Modules;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal static partial class FeedUrlProvider
{
    private sealed partial class UpackUrlFactory : FeedUrlFactory<UPackFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Opens this feed's add-package page in a modal. The Terraform factory uses the same
        /// control ID, so page code that looks for "btnAddPackage" finds either one.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(UPackFeed feed)
        {
            return new ModalHyperLink(AddPackagePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.UPack.AddPackage)
            {
                ID = "btnAddPackage"
            };
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            // Adding a slash and then trimming leading slashes gives "apps/tools/" for group
            // "apps/tools". A null or empty group gives "", so the URL gets no group segment.
            // EscapeUriString leaves the slashes between group parts unescaped.
            string escapedGroup = Uri.EscapeUriString((package.Group + '/').TrimStart('/'));
            string downloadUrl = $"{package.Feed.ProGetBaseUrl.TrimEnd('/')}/download/{escapedGroup}{Uri.EscapeDataString(package.Name)}/{Uri.EscapeDataString(package.Version.ToNormalizedUniqueString())}";

            // The cast throws if the package's feed is not a UPackFeed. Custom database
            // instructions also pass through this substitution.
            foreach (var instructions in this.GetPackageInstallInstructionsByFeed((UPackFeed)package.Feed))
            {
                // A null group removes the $PackageGroup token, and $PackageFullName becomes just
                // the name. $PackageVersion uses the plain ToString form, while the download URL
                // uses the normalized form.
                instructions.Instruction = instructions.Instruction
                    .Replace("$PackageName", package.Name)
                    .Replace("$PackageGroup", package.Group)
                    .Replace("$PackageFullName", (package.Group + '/' + package.Name).TrimStart('/'))
                    .Replace("$PackageVersion", package.Version.ToString())
                    .Replace("$DownloadUrl", downloadUrl);

                yield return instructions;
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(UPackFeed feed)
        {
            // Only Romp feeds get the extra romp tab, and it comes before the standard tabs.
            if (feed.FeedType == FeedType.Romp)
            {
                yield return new PackageInstallInstructions
                {
                    Id = Localization.FeedUrlProvider.UPack.InstallInstructions.Romp.TabTitle.ToString(),
                    Name = Localization.FeedUrlProvider.UPack.InstallInstructions.Romp.TabTitle.ToString(),
                    Instruction = $"{Localization.FeedUrlProvider.UPack.InstallInstructions.Romp.Caption("$PackageFullName")}\n```\n"
                        + "romp install $PackageFullName --version=$PackageVersion --source=" + feed.ProGetBaseUrl.TrimEnd('/')
                        + "\n```\n"
                };
            }

            // The $ tokens are filled in by GetPackageInstallInstructions. The angle-bracket parts
            // stay literal for the reader to replace.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.Client.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.Client.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.UPack.InstallInstructions.Client.Caption("$PackageFullName")}\n```\n"
                    + "upack install $PackageFullName $PackageVersion --source=" + feed.ProGetBaseUrl.TrimEnd('/') + " --target=<directory> --user=<user>:<password>"
                    + "\n```\n"
            };
            // The square brackets mark optional choices for the reader, such as the contentOnly
            // archive type. No code substitutes them.
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.UPack.InstallInstructions.Curl.Caption("$PackageFullName")}\n```\n"
                    + "curl $DownloadUrl[?contentOnly=[zip|tgz]] --output $PackageName.$PackageVersion.[zip|tgz] --user <user>:<password>"
                    + "\n```\n"
            };
            // The header is built at run time in PowerShell as HTTP Basic authentication: the
            // base64 of UTF-8 "<user>:<password>".
            yield return new PackageInstallInstructions
            {
                Id = Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.TabTitle.ToString(),
                Name = Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.TabTitle.ToString(),
                Instruction = $"{Localization.FeedUrlProvider.UPack.InstallInstructions.PowerShell.Caption("$PackageFullName")}\n```\n"
                    + "Invoke-WebRequest $DownloadUrl[?contentOnly=[zip|tgz]] -Headers @{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>:<password>\"))} -OutFile $PackageName.$PackageVersion.[zip|tgz]"
                    + "\n```\n"
            };

            // Custom instructions stored for the feed come after the built-in tabs. Their Id is
            // the database id as text, and IsCustom marks them apart from the built-in ones.
            foreach (var instructions in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = instructions.PackageInstallInstruction_Id.ToString(),
                    Name = instructions.PackageInstallInstruction_Name,
                    Instruction = instructions.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        /// <summary>
        /// Usage instructions contain no placeholder tokens, so they are yielded as they are: one
        /// generic setup entry, then the feed's custom entries.
        /// </summary>
        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(UPackFeed feed)
        {
            yield return new FeedUsageInstruction
            {
                Id = "Set Up Universal Packages",
                Name = "Set Up Universal Packages",
                Instruction = $"See our {feed.DocsUrl()}  documentation for more information."
            };

            // Custom usage entries take their Id from the database id and are flagged IsCustom.
            foreach (var instructions in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = instructions.FeedUsageInstruction_Id.ToString(),
                    Name = instructions.FeedUsageInstruction_Name,
                    Instruction = instructions.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }

    private sealed class TerraformUrlFactory : FeedUrlFactory<TerraformFeed, BrowsablePackageInfo>
    {
        /// <summary>
        /// Opens the Terraform add-module page in a modal, using the same button ID as the
        /// universal factory.
        /// </summary>
        public override ModalHyperLink GetAddPackageLink(TerraformFeed feed)
        {
            return new ModalHyperLink(AddTerraformModulePage.BuildUrl(feed.FeedId), Localization.FeedUrlProvider.Terraform.AddModule)
            {
                ID = "btnAddPackage"
            };
        }

        /// <summary>
        /// Yields no links at all unless the package's canonical form is an ITerraformModule.
        /// </summary>
        public override async IAsyncEnumerable<A> GetPackageLinksAsync(BrowsablePackageInfo package, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (package.StandardCanonicalPackage is not ITerraformModule tfModule)
                yield break;

            // The module's download paths are relative to the feed API URL, so they are prefixed
            // with it.
            yield return await FeedUrlProvider.GetDownloadControlAsync(package, package.Feed.RelativeFeedApiUrl + tfModule.DownloadUrl, "Download Package");

            yield return await FeedUrlProvider.GetDownloadControlAsync(package, package.Feed.RelativeFeedApiUrl + tfModule.ContentDownloadUrl, "Download Contents");

            // The package is in one of three states. Cached wins over IsLocal. Local means stored
            // in the feed and not cached. Remote means neither cached nor local.
            var isLocal = !package.IsCached && package.IsLocal;
            var isRemote = !package.IsCached && !package.IsLocal;

            // Delete is offered for local and cached packages but never for remote ones. The label
            // tells a cached copy apart.
            if (!isRemote && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageDelete, package.Feed.FeedId))
                yield return new ModalHyperLink(DeletePackagePage.BuildUrl(package.Feed.FeedId, package.Group, package.Name, package.Version?.ToNormalizedUniqueString()), package.IsCached ? "Delete Cached Package" : "Delete Package")
                {
                    ID = "btnDelete"
                };

            // Only local packages can have their listing status changed.
            if (isLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageChange_ListingStatus, package.Feed.FeedId))
                yield return new ModalHyperLink(SetPackageStatusPage.BuildUrl(package), "Set Status")
                {
                    ID = "btnUnlistPackage"
                };

            // Pulling is offered for cached and remote packages, the complement of the local case.
            if (!isLocal && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.PackageRetrieveAndCache, package.Feed.FeedId))
                yield return new ModalHyperLink(PullTerraformModulePage.BuildUrl(package), Localization.FeedUrlProvider.Terraform.PullToProGet)
                {
                    ID = "btnPullToProGet"
                };
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructions(BrowsablePackageInfo package)
        {
            // For example, "vpc.aws" splits into module "vpc" and provider "aws". "vpc" or "a.b.c"
            // gives the wrong number of parts.
            string[] nameParts = package.Name.Split('.');
            // Without a group and a two-part name there is no module address, so a single error
            // tab is yielded instead of any feed instructions. That tab has no Id.
            if (string.IsNullOrEmpty(package.Group) || nameParts.Length != 2)
            {
                yield return new PackageInstallInstructions
                {
                    Name = "Invalid Package Name",
                    Instruction = "Terraform packages must have a group (\"{namespace}\") and a two-part name (\"{moduleName}.{provider}\") in order to be installed using the terraform client."
                };
            }
            else
            {
                // The cast throws if the feed is not a TerraformFeed. Custom database instructions
                // get the same token replacement.
                foreach (var feedIns in this.GetPackageInstallInstructionsByFeed((TerraformFeed)package.Feed))
                {
                    // $ModulePrefix is replaced before $ModuleName. A null version replaces
                    // $Version with nothing, giving version = "". For group
                    // "terraform-aws-modules" and name "vpc.aws", the source becomes the API
                    // endpoint URL followed by "terraform-aws-modules/vpc/aws".
                    feedIns.Instruction = feedIns.Instruction
                        .Replace("$ModulePrefix", ((TerraformFeed)package.Feed).ApiEndpointUrl)
                        .Replace("$Namespace", package.Group)
                        .Replace("$ModuleName", nameParts[0])
                        .Replace("$Provider", nameParts[1])
                        .Replace("$Version", package.Version?.ToNormalizedUniqueString());

                    yield return feedIns;
                }
            }
        }

        public override IEnumerable<PackageInstallInstructions> GetPackageInstallInstructionsByFeed(TerraformFeed feed)
        {
            // The Id is fixed text while the tab title is localized. The raw string keeps the
            // module block's layout and quotes as they are.
            yield return new PackageInstallInstructions
            {
                Id = "Provision Instructions",
                Name = Localization.FeedUrlProvider.Terraform.InstallInstructions.Terraform.TabTitle.ToString(),
                Instruction = """

                To provision this module, add the following into your Terraform configuration, insert the variables, and run `terraform init`:

                ```
                module "$ModuleName" {
                  source  = "$ModulePrefix$Namespace/$ModuleName/$Provider"
                  version = "$Version"
                }
                ```

                """
            };

            // Custom instructions follow the built-in provisioning tab and keep their database id
            // as Id.
            foreach (var instructions in DB.Packages_GetInstallInstructions(feed.FeedId))
            {
                yield return new PackageInstallInstructions
                {
                    Id = instructions.PackageInstallInstruction_Id.ToString(),
                    Name = instructions.PackageInstallInstruction_Name,
                    Instruction = instructions.PackageInstallInstruction_Instructions,
                    IsCustom = true
                };
            }
        }

        public override IEnumerable<FeedUsageInstruction> GetFeedUsageInstructions(TerraformFeed feed)
        {
            string host;
            // The Terraform credentials block and the TF_TOKEN variable are keyed by host name
            // alone. A base URL that is not an absolute URI falls back to the literal "UNKNOWN".
            if (Uri.TryCreate(feed.ProGetBaseUrl, UriKind.Absolute, out var baseUri))
                host = baseUri.Host;
            else
                host = "UNKNOWN";

            // With no connectors this stays null, and interpolating null adds nothing to the end
            // of the instruction.
            string connectorInfo = !feed.Connectors.Any() ? null : "### Connector to Terraform Module Registry\nThis feed has a connector to a remote module registry. Currently, only connectors to registry.terraform.io support listing/searching packages in the UI.\n\nModules accessed through this connector will be stored as Universal Packages named `«namespace»/«name».«provider»`.  For example, the module `terraform-aws-modules/vpc` module for `aws` will be stored as `terraform-aws-modules/vpc.aws`.";

            // The doubled braces put literal braces into the HCL credentials block inside the
            // interpolated string.
            yield return new FeedUsageInstruction
            {
                Id = "Integrate with Terraform",
                Name = "Integrate with Terraform",
                Instruction = $"If this feed requires authentication, you can either set an environment variable with your API Key (`TF_TOKEN_{host}=«api-key»`) or add the following to your CLI Configuration File (`.terraformrc` or `terraform.rc`):\n\n```\ncredentials \"{host}\" {{\n  token = \"«api-key»\"\n}}\n\n```\n\nNote that only one API Key per host name is possible. See our {feed.DocsUrl()}  documentation for more information.\n{connectorInfo}"
            };

            // The feed's custom usage entries are appended after the built-in Terraform entry and
            // marked IsCustom.
            foreach (var instructions in DB.FeedUsageInstructions_GetUsageInstructions(feed.FeedId))
            {
                yield return new FeedUsageInstruction
                {
                    Id = instructions.FeedUsageInstruction_Id.ToString(),
                    Name = instructions.FeedUsageInstruction_Name,
                    Instruction = instructions.FeedUsageInstruction_Instructions,
                    IsCustom = true
                };
            }
        }
    }
}

/*
 * Shows a modal form for overriding one package version's download count, last download date,
 * publisher, publish date and origin URL. The form is filled from the first package the feed
 * returns for the query-string name, group and version. On submit, the typed values are written
 * back for every matching package through DB.FeedPackageVersions_OverrideMetadata, and then the
 * modal closes. Opening the page requires the ManageOverrideMetadata secured task.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/override")]
[SecuredTaskRequired(ProGetSecuredTask.ManageOverrideMetadata)]
[PageTitle("Override Package Metadata")]
internal sealed class OverridePackageMetadataPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    [NotNull]
    public string? PackageName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? GroupName { get; set; }
    [QueryStringArgument]
    [NotNull]
    public string? Version { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Splits the package id into the same query-string arguments the properties above bind to; a
    /// null group simply leaves the optional GroupName unset.
    /// </summary>
    public static string BuildUrl(int feedId, PackageVersionId purl) => BuildUrl<OverridePackageMetadataPage>(Arg("FeedId", feedId), Arg("PackageName", purl.Name.Name), Arg("GroupName", purl.Name.Group), Arg("Version", purl.Version));

    protected override async Task CreateChildControlsAsync()
    {
        IPackageFeed feed = IPackageFeed.GetFeed(this.FeedId);

        PackageNameId nameId = new(feed.FeedType, this.PackageName, this.GroupName, default);
        // Only the first match is used to fill the form; if nothing matches, the page throws
        // instead of showing an empty form.
        IPackageMetadata? package = await feed.GetPackagesAsync(nameId, this.Version, cancellationToken: this.Context.CancellationToken).FirstOrDefaultAsync() 
            ?? throw new InvalidOperationException("Package Not Found");

        var txtDownloadCount = new AhTextInput { Value = $"{package.Downloads}", Type = ValidationType.Integer };
        // The "s" format gives a sortable date-time string, and a package with no LocalPackageInfo
        // shows an empty box.
        var txtLastDownloadDate = new AhTextInput { Value = $"{package.LocalPackageInfo?.LastDownloaded_Date:s}" };
        var txtPublishedBy = new AhTextInput { Value = package.PublishedBy };
        var txtPublishedDate = new AhTextInput { Value = $"{package.Published:s}" };
        var txtOriginUrl = new AhTextInput { Value = package.OriginUrl };
        var btnSubmit = new PostBackButtonLink("Override Metadata", async () =>
        {
            // The feed is queried again at postback instead of reusing the loaded package, and
            // every match is overwritten, not just the first one shown.
            await foreach (var pkg in feed.GetPackagesAsync(nameId, this.Version, cancellationToken: this.Context.CancellationToken))
            {
                // Parsed dates are marked UTC with SetKind, so entered times are taken as UTC; an
                // empty publisher becomes null, while the origin URL is passed exactly as typed.
                DB.FeedPackageVersions_OverrideMetadata(this.FeedId, pkg.PUrl.Id, AH.ParseDate(txtLastDownloadDate.Value)?.SetKind(DateTimeKind.Utc), AH.ParseInt(txtDownloadCount.Value), AH.ParseDate(txtPublishedDate.Value)?.SetKind(DateTimeKind.Utc), AH.NullIf(txtPublishedBy.Value, string.Empty), txtOriginUrl.Value);
            }

            // Runs only after the loop, so the modal stays open if any write throws.
            this.CloseModalWindow();
        });

        this.MainContent.Add([
            new CuteInfoBox("Override Metadata with Extreme Caution", "These values should not be edited/changed under any normal circumstances or as part of a common workflow.", "no-good.svg"),
            new SlimFormField("Download count:", txtDownloadCount),
            new SlimFormField("Last download date:", txtLastDownloadDate),
            new SlimFormField("Published by:", txtPublishedBy),
            new SlimFormField("Published date:", txtPublishedDate),
            new SlimFormField("Origin URL:", txtOriginUrl),
            new ActionButtonContainer(btnSubmit, new CloseModalButtonLink()),
        ]);
    }
}

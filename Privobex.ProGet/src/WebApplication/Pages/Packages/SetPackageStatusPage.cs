/*
 * Modal form for changing how one package version is served: a download override that can allow,
 * block or defer to licensing and vulnerability rules, an unlisted flag, and deprecation with an
 * optional reason. On load it opens the feed and seeds the controls from the first package that
 * matches the name, group and version taken from the query string. The Set Status postback reopens
 * the feed, runs the same query and writes one status built from the controls to every match, then
 * closes the modal.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/status")]
[PageTitle("Set Package Status")]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_OverrideLicensing)]
internal sealed class SetPackageStatusPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    [NotNull]
    public string PackageName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument]
    [NotNull]
    public string Version { get; set; }
    int? IScopedByFeed.FeedId => FeedId;

    /// <summary>
    /// Splits the package id into name, group and version so that the page can rebuild the same
    /// PackageNameId from its query string.
    /// </summary>
    public static string BuildUrl(int feedId, PackageVersionId purl)
    {
        return HttpArgumentProvider.BuildUrl<SetPackageStatusPage>(
            Arg("FeedId", feedId),
            Arg("PackageName", purl.Name.Name),
            Arg("GroupName", purl.Name.Group),
            Arg("Version", purl.Version)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The postback handler below opens its own feed instead of using this one, which is
        // disposed when this method returns.
        using var feed = IPackageFeed.GetFeed(this.FeedId);

        var nameId = new PackageNameId(feed.FeedType, this.PackageName, this.GroupName);
        // Only the first match seeds the controls, and an empty result stops the page with
        // InvalidOperationException.
        var package = await feed.GetPackagesAsync(nameId, Version, false, this.Context.CancellationToken).FirstOrDefaultAsync() ?? throw new InvalidOperationException("Package Not Found");

        // The nullable AllowOverride picks the selected option: null selects the empty-valued
        // rules option, true selects Allow and false selects Block.
        var ddlDownloads = new Select(
            new Option("Use licensing/vulnerability rules", string.Empty, package.AllowOverride is null),
            new Option("Always allow downloads", "Allow", package.AllowOverride == true),
            new Option("Always block downloads", "Block", package.AllowOverride == false)
        );

        // The checkbox means unlisted, so it shows the inverse of Listed.
        var chkUnlisted = new AhCheckboxInput("Unlisted: reduce discovery by hiding in some search results")
        {
            Checked = !package.Listed,
        };

        var chkDeprecated = new AhCheckboxInput("Deprecated: inform package consumers if they have it installed/used in their projects")
        {
            Checked = package.Deprecated,
        };
        var txtDeprecatedMessage = new AhTextInput()
        {
            Placeholder = "additional details about this deprecation",
            Value = package.DeprecationReason
        };

        var btnSetStatus = new PostBackButtonLink("Set Status", SetStatusAsync);

        async Task SetStatusAsync()
        {
            using var feed = IPackageFeed.GetFeed(this.FeedId);

            // Every package the query returns for this name and version gets the same status, not
            // just the one used to fill the form.
            await foreach (var p in feed.GetPackagesAsync(nameId, this.Version, false, this.Context.CancellationToken))
            {
                var status = new PackageStatus()
                {
                    Listed = !chkUnlisted.Checked,
                    Deprecated = chkDeprecated.Checked,
                    DeprecationReason = chkDeprecated.Checked ? txtDeprecatedMessage.Value.NullIf(string.Empty) : null,
                };

                // Maps the selection back to a nullable flag, for example "Block" gives false and
                // the empty rules value gives null.
                status.Allow = ddlDownloads.SelectedValue switch
                {
                    "Allow" => true,
                    "Block" => false,
                    _ => null,
                };
                // This is true only when the empty-valued rules option is selected, the same case
                // in which Allow is null.
                status.ClearAllowed = string.IsNullOrEmpty(ddlDownloads.SelectedValue);

                await feed.SetPackageStatusAsync(p.PUrl, status, true);
            }

            this.CloseModalWindow();
        }

        this.MainContent.Add(
            new SlimFormField("Download allowed:", ddlDownloads),
            new SlimFormField(
                "Options:",
                new Div(
                    chkUnlisted,
                    new InfoBox(InfoBoxType.HelpInfo, $"The {feed.Data.FeedType_Name} API does not report unlisted {feed.TypeInfo.PackageTypeName}s  to clients. This information will only be displayed in ProGet.")
                    {
                        Visible = !feed.TypeInfo.SupportsUnlisting
                    }
                ),
                new Div(
                    chkDeprecated,
                    new InfoBox(InfoBoxType.HelpInfo, $"The {feed.Data.FeedType_Name} API does not report deprecation to clients. This information will only be displayed in ProGet.")
                    {
                        Visible = !feed.TypeInfo.SupportsDeprecation
                    }
                )
            ),
            new Hideable(
                new SlimFormField("Deprecation reason:", txtDeprecatedMessage)
            ) { Hideable.ShowIfChecked(chkDeprecated) },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(OverridePackageMetadataPage.BuildUrl(FeedId, package.PUrl), "Override Metadata...")
                    {
                        Color = ButtonColor.DarkGreen
                    }.ToSecuredLink(ProGetSecuredTask.Feeds_OverridePackageMetadata, FeedId)
                ),
                btnSetStatus,
                new CloseModalButtonLink()
            )
        );
    }
}

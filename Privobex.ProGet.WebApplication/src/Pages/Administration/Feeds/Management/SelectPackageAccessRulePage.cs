/*
 * Modal picker that lists the package access rule types contributed by installed extensions for
 * one feed. Each entry, sorted by name, links to the page that creates a rule of that component
 * type for the given feed. Unlicensed editions see an explanatory box, and the list is hidden for
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.PackageAccessRules;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Create Package Access Rule")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
[SecuredTaskRequired(ProGetSecuredTask.ManageServer)]
[CanonicalUrl("/administration/package-access-rules/create")]
internal sealed class SelectPackageAccessRulePage : ProGetSimplePage
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SelectPackageAccessRulePage>(Arg(nameof(FeedId), feedId));


    protected override void CreateChildControls()
    {
        // The license check and the discovered components each drive the visibility of one info
        // box, so both are computed before any control is built.
        var isLicensed = !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
        var ruleComponents = ExtensionsManager.GetComponentsByBaseClass<PackageAccessRule>().ToList();

        this.MainContent.AddRange(
            new InfoBox("To use package access rules, a ProGet Basic license is required.") { Visible = !isLicensed, BoxType = InfoBoxType.Information },
            new InfoBox(new P("There are no package access rules available. ", new A(ExtensionsOverviewPage.BuildUrl(), "Install an extension") { Target = "_parent" }, " with a package access rule to use this feature.")) { Visible = ruleComponents.Count == 0, BoxType = InfoBoxType.Warning },
            new PickList(
                from c in ruleComponents
                orderby c.Name
                select new PickListItem(CreateOrEditPackageAccessRulePage.BuildUrl(this.FeedId, c.ComponentType), c.Name, c.Description)
            ) { Visible = isLicensed },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

/*
 * An info box that explains a package's license status on package pages. The first constructor
 * handles a license with a known rule entry. It shows either a generic warning on free, edge, or
 * invalid licensing, or an allowed or blocked verdict. The second handles a license URI that did
 * not resolve to a license type and always renders as an error. That constructor picks its message
 * by URI prefix and adds a button that opens AssignLicensePage with the URI and the feed id.
 */
using System.Linq;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Controls
{
    internal sealed class LicenseInfoBox : InfoBox
    {
        /// <summary>
        /// Builds a raw anchor, attribute-encoding the href and HTML-encoding the text, because it
        /// is emitted as literal HTML.
        /// </summary>
        private ISimpleControl inlineLink(string href, string text)
        {
            return new LiteralHtml($"<a href=\"{HttpUtility.HtmlAttributeEncode(href)}\" target=\"\">{HttpUtility.HtmlEncode(text)}</a>");
        }

        public LicenseInfoBox(LicenseRuleInfo license, string url, Feed feed)
        {
            // On free edition, edge node, or invalid licensing no allow or block verdict is given;
            // only a warning with a link to the license type is shown.
            if (Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.BoxType = InfoBoxType.Warning;
                this.Controls.Add(
                    new P(
                        "This package has a ",
                        this.inlineLink(ListLicenseTypesPage.BuildUrl(license.ExternalId), license.ExternalId),
                        " license, which means ",
                        new LiteralHtml("anyone who uses it within your organization will legally binding the organization to those licensing terms. "),
                        "Learn more about ",
                        PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"),
                        " in our documentation, or ",
                        "add license filters on the ",
                        new I("Manage Feed"),
                        " page."
                    )
                );
            }
            else
            {
                // The first non-null value wins: the license rule, then the feed's setting, then
                // the global default. For example, Allow null with the feed setting false gives
                // "may not" and an Error box.
                var isAllowed = license.Allow ?? feed.AllowUnknownLicenseDownloads ?? ProGetConfig.Feeds.AllowUnknownLicenseDownloads;
                var allowedDisallowed = isAllowed ? "may" : "may not";
                this.BoxType = isAllowed ? InfoBoxType.Information : InfoBoxType.Error;
                this.Controls.Add(
                    isAllowed ? "✓" : "✘",
                    " This package has a ",
                    inlineLink(ListLicenseTypesPage.BuildUrl(license.ExternalId), license.ExternalId),
                    " license, and " + allowedDisallowed + " be used because of configured licensing filtering policies."
                );
            }
        }
        public LicenseInfoBox(string licenseUri, BrowsablePackageId packageInfo, Feed feed)
        {
            this.BoxType = InfoBoxType.Error;

            // http/https URIs are custom license links; AssignLicensePage canonicalizes the URI
            // and prefills its URL field with it.
            if (licenseUri.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) || licenseUri.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                this.Controls.Add(
                    new P(
                        "This package appears to have ",
                        this.inlineLink(licenseUri, "a custom/proprietary license agreement"),
                        ", and ProGet cannot be automatically determine the license type. You'll need to assign a license type to the URL to allow or block packages with this license."
                    ),
                    new ActionButtonContainer(new OpenModalButtonLink(AssignLicensePage.BuildUrl(licenseUri, feedId: feed.FeedId), "Assign License Type to Custom URL"))
                );
            }
            else if (licenseUri.StartsWith("package://", System.StringComparison.OrdinalIgnoreCase))
            {
                // Shown as plain text unless the URI has enough segments to build a download link.
                object link = "embedded license file";

                // Splitting drops empty segments, so parse[0] is never empty and parse[0][0]
                // cannot go out of range.
                var parse = licenseUri.Substring("package://".Length).Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (parse.Length >= 3)
                {
                    string url = Packages.PackageFilesPage.DownloadPackageFileHandler.BuildUrl(
                        feed.FeedName, 
                        packageInfo.Group, 
                        packageInfo.Name, 
                        packageInfo.Version.ToNormalizedUniqueString(), 
                        string.Join("/", parse[0][0] == '@' ? parse.Skip(3) : parse.Skip(2)),
                        false
                    );
                    link = this.inlineLink(url, "embedded license file");
                }

                this.Controls.Add(
                    new P(
                        "This package uses an ",
                        link,
                        ", and ProGet cannot be automatically determine the license type. You'll need to assign a license type to the package to allow or block downloads."
                    ),
                    new ActionButtonContainer(new OpenModalButtonLink(AssignLicensePage.BuildUrl(licenseUri, feedId: feed.FeedId), "Assign License Type to Package"))
                );
            }
            else if (licenseUri.StartsWith("packageid://", System.StringComparison.OrdinalIgnoreCase))
            {
                this.Controls.Add(
                    new P(
                        "This package does not have a license agreement. You'll need to assign a license type to the package to allow or block downloads."
                    ),
                    new ActionButtonContainer(new OpenModalButtonLink(AssignLicensePage.BuildUrl(licenseUri, feedId: feed.FeedId), "Assign License Type to Package"))
                );
            }
            else
            {
                // Any other value is an unrecognized license code. AssignLicensePage places it in
                // the identifier field, unless it happens to look host-like (such as "foo.bar"),
                // in which case it is treated as a URL.
                this.Controls.Add(
                    new P(
                        "This package uses an unknown licensing code (" + licenseUri + "); you'll need to create a licensing type with this code to allow or block downloads."
                    ),
                    new ActionButtonContainer(new OpenModalButtonLink(AssignLicensePage.BuildUrl(licenseUri, feedId: feed.FeedId), "Create License Type"))
                );
            }
        }
    }
}

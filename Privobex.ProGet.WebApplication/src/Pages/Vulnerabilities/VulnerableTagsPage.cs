/*
 * Shows a modal for one vulnerability: its title, description, assessment and expiration, followed
 * by the Docker images whose blob digest matches the vulnerability's. The page draws content only
 * for a user who manages the vulnerability's own feed, a feed linked to its vulnerability source,
 * or a feed holding an affected image. Each image and source list is also filtered to feeds the
 * user manages. Images are split into two tables: those in the vulnerability's feed or source
 * feeds, and all others. The static render helpers build the tables, rows, description markup,
 * expiration text and assessment text used by the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories;
using Privobex.ProGet.WebApplication.Security;
using System.Text.RegularExpressions;
using System.Web;
using Privobex;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities
{
    [ModalPage(Width = 800)]
    [PageTitle("Vulnerable Tags")]
    [CanonicalUrl("/vulnerabilities/tags")]
    internal class VulnerableTagsPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int VulnerabilityId { get; set; }

        public static string BuildUrl(int vulnerabilityId)
        {
            return HttpArgumentProvider.BuildUrl<VulnerableTagsPage>(Arg(nameof(VulnerabilityId), vulnerabilityId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var db = DB.Context.Default;
            // Loads the extended vulnerability row; its `Feed_Id`, `VulnerabilitySource_Id` and
            // `Blob_Digest` drive every later query.
            var vulnerability = (await db.Vulnerabilities_GetVulnerabilityAsync(this.VulnerabilityId)).Vulnerabilities_Extended;

            // Nothing is shown unless the user manages the vulnerability's feed, a linked feed, or a feed with an affected image.
            if (!(vulnerability.Feed_Id != null && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, vulnerability.Feed_Id.Value))
                && !(await db.Feeds_GetFeedVulnerabilitySourcesAsync(VulnerabilitySource_Id: vulnerability.VulnerabilitySource_Id)).Any(fvs => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, fvs.Feed_Id))
                && !(await db.DockerImages_GetImagesFromBlobDigestAsync(vulnerability.Blob_Digest)).Any(i => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, i.Feed_Id)))
                return;
           
            // The title shows the blob digest shortened to its first 12 hash characters.
            LocalizedTitle = Localization.VulnerableTagsPage.Title(DockerDigest.Parse(vulnerability.Blob_Digest).ToHashString(12));

            var content = this.MainContent;
            AhControls.Add(
                content,
                new SlimFormField(Localization.VulnerableTagsPage.VulnerabilityDetail.Title.ToHtmlString(), new A(VulnerabilityDetailsPage.BuildUrl(vulnerability.Vulnerability_Id), vulnerability.Title_Text) { Target = "_blank" }),
                new SlimFormField(Localization.VulnerableTagsPage.VulnerabilityDetail.Description.ToHtmlString(), new Div(new LiteralHtml(RenderDescription(vulnerability.Description_Text), false)) { Class = "description" }) { Class = "slim-form-field full-width-description" },
                new SlimFormField(Localization.VulnerableTagsPage.VulnerabilityDetail.Assessment.ToHtmlString(), RenderAssessmentStatus(vulnerability)),
                new SlimFormField(Localization.VulnerableTagsPage.VulnerabilityDetail.Expiration.ToHtmlString(), RenderExpirationMessage(vulnerability)) { Visible = vulnerability.Expiration_Days != null }
            );

            // Repeats the source query from the access check, this time keeping only sources on
            // feeds the user manages.
            var relatedSources = (from fvs in await db.Feeds_GetFeedVulnerabilitySourcesAsync(VulnerabilitySource_Id: vulnerability.VulnerabilitySource_Id)
                                  where WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, fvs.Feed_Id)
                                  select fvs).ToList();

            var images = (from i in await db.DockerImages_GetImagesFromBlobDigestAsync(vulnerability.Blob_Digest)
                          where WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, i.Feed_Id)
                          select i).ToList();

            // An image counts as in source when its feed is the vulnerability's own feed or any
            // related source's feed. For example, with `Feed_Id` 3 and source feeds {5}, images on
            // feeds 3, 5 and 8 keep 3 and 5.
            var imageInSource = (from i in images
                                 where i.Feed_Id == vulnerability.Feed_Id
                                     || relatedSources.Any(s => s.Feed_Id == i.Feed_Id)
                                 select i).ToList();

            // The in-source table appears whenever there is a source, even with no matching
            // images; it then shows its empty row.
            if (vulnerability.Feed_Id != null||relatedSources.Count>0)
            {
                // A vulnerability with its own `Feed_Id` is labelled as manual. Otherwise the
                // first related source names the section, and it is non-null here because `Count`
                // is above 0.
                object sourceName = vulnerability.Feed_Id == null ? relatedSources.FirstOrDefault()?.VulnerabilitySource_Name : Localization.VulnerableTagsPage.ManualSource;
                this.MainContent.Add(new TitledContainer(Localization.VulnerableTagsPage.ImagesInSourceTitle(sourceName), RenderImagesTable(imageInSource)));
            }

            // The second table is the complement of `imageInSource`. It is shown only when some
            // images fall outside the sources: for example, 5 images with 3 in source leaves 2.
            if (imageInSource.Count != images.Count)
            {
                this.MainContent.Add(new TitledContainer(Localization.VulnerableTagsPage.ImagesNotInSourceTitle, RenderImagesTable(
                    (from i in images
                    where !(i.Feed_Id == vulnerability.Feed_Id) && !relatedSources.Any(s => s.Feed_Id == i.Feed_Id)
                    select i).ToList()
                    ))
                );
            }

        }

        /// <summary>
        /// Access is limited by a per-feed check when content is created and by the per-feed
        /// filters on the images and sources instead of a page-level check.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/vulnerabilities/vulnerabletagspage.cs.css"));
        }

        /// <summary>
        /// Five header columns match the five cells of `RenderImageRow`. The empty-message row
        /// spans all five and is visible only when the list has no entries.
        /// </summary>
        internal static StyledTable RenderImagesTable(IList<DockerRepositoryTags_Extended> images)
        {
            return new StyledTable(
                new StyledTableHeaderRow(
                    Localization.VulnerableTagsPage.ImagesTable.Feed,
                    Localization.VulnerableTagsPage.ImagesTable.Repository,
                    Localization.VulnerableTagsPage.ImagesTable.Tag,
                    Localization.VulnerableTagsPage.ImagesTable.Assessed,
                    Localization.VulnerableTagsPage.ImagesTable.Unassessed
                ),
                new StyledTableRow(new StyledTableCell(Localization.VulnerableTagsPage.ImagesTable.Empty) { ColumnSpan = 5 })
                    { Visible = images.Count <= 0 },
                from i in images select RenderImageRow(i)
            )
            {
                Class = "images-table"
            };
        }

        internal static StyledTableRow RenderImageRow(DockerRepositoryTags_Extended image)
        {
            return new StyledTableRow(
                    new A(ListRepositoriesPage.BuildUrl(image.Feed_Id), image.Feed_Name) { Target = "_blank" },
                    new A(RepositoryOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name), image.Repository_Name) { Target = "_blank" },
                    string.IsNullOrWhiteSpace(image.Tag_Name)
                        ? (ISimpleControl)new Span(DockerDigest.Parse(image.Image_Digest).ToHashString(12))
                        : new A(TagOverviewPage.BuildUrl(image.Feed_Id, image.Repository_Name, image.Tag_Name), image.Tag_Name) { Target = "_blank" },
                    new A(image.AssessedVulnerabilities_Count) { Href = ListImageVulnerabilitiesPage.BuildUrl(image.Feed_Id, image.Repository_Name, image.Tag_Name), Target = "_blank" },
                    new A(image.Vulnerabilities_Count - image.AssessedVulnerabilities_Count ) { Href = ListImageVulnerabilitiesPage.BuildUrl(image.Feed_Id, image.Repository_Name, image.Tag_Name), Target = "_blank" }
            );
        }

        /// <summary>
        /// Converts plain text into display HTML: URLs become anchors opening in a new tab and line
        /// breaks become `&lt;br /&gt;`. Null or empty input is returned as is.
        /// </summary>
        internal static string RenderDescription(string description)
        {
            var httpRegex = new LazyRegex(@"https?://\S+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

            if (string.IsNullOrEmpty(description))
                return description;

            // The text is HTML-encoded before links are inserted, so only the generated anchors
            // reach the page as markup; the URL match runs on encoded text, so an ampersand in a
            // link appears as &amp; inside href.
            var transformedHttpDescription = httpRegex.Replace(HttpUtility.HtmlEncode(description), "<a href=\"$0\" target=\"_blank\">$0</a>");
            // `\r?\n` matches both CRLF and LF endings, so each becomes a single `<br />`.
            return Regex.Replace(transformedHttpDescription, @"\r?\n", "<br />");
        }

        /// <summary>
        /// Returns an empty string when there is no expiration. Without an assessment date, it
        /// returns only the italic description. Otherwise the date shown is the assessment date
        /// plus `Expiration_Days`: for example, an assessment on the 1st with 30 days shows the
        /// 31st.
        /// </summary>
        internal static object RenderExpirationMessage(Vulnerabilities_Extended v)
        {
            if (v.Expiration_Days == null)
                return string.Empty;

            var expiration = v.Expiration_Days.Value;

            if (v.Assessment_Date == null)
                return new I(Localization.VulnerableTagsPage.VulnerabilityDetail.ExpirationDescription(expiration));

            var completeDate = v.Assessment_Date.Value.AddDays(expiration);

            return new Span(
                WUtil.FormatUtcDateTime(completeDate, DateTimeFormat.Full),
                " ",
                new I(Localization.VulnerableTagsPage.VulnerabilityDetail.ExpirationDescription(expiration))
                );
        }

        /// <summary>
        /// Fills a localized sentence with the status HTML, the assessor's name or the unknown-user
        /// label, and the assessment date. A null formatted date is replaced by an empty string.
        /// </summary>
        internal static object RenderAssessmentStatus(Vulnerabilities_Extended v)
        {
            var assessmentStatus = new VulnerabilityAssessmentStatus(v);
            return Localization.VulnerableTagsPage.VulnerabilityDetail.AssessmentDetail.Description(
                assessmentStatus.ToHtmlString(),
                v.AssessedBy_User_Name == null ? Localization.VulnerableTagsPage.VulnerabilityDetail.AssessmentDetail.UnknownUser : (ISimpleControl)new Span(v.AssessedBy_User_Name),
                WUtil.FormatUtcDateTime(v.Assessment_Date, DateTimeFormat.Full) ?? string.Empty);
        }
    }
}

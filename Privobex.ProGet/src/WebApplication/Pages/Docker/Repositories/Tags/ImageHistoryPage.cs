/*
 * Renders a Docker tag's history as tables of publish, deployment, promotion and tagging events,
 * sorted newest first. For each image, rows are gathered as date-keyed tuples from several
 * database queries. When the repository name carries a feed prefix, deployments and promotions
 * recorded under the split feed and repository are appended as well. ParseFeedAndRepository
 * supplies that split. When a single sub-image exists, two tabs show separate tables for the
 * manifest list and the primary image; otherwise one table is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using TabularData = System.ValueTuple<System.DateTime, object, object, object>;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("history")]
[SecuredTaskRequired(ProGetSecuredTask.ManageDockerRepository)]
internal sealed class ImageHistoryPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.History;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildTagUrl<ImageHistoryPage>(feedId, repositoryName, tag);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // Builds one history table for the given image. It is called once, or twice when a
        // sub-image is present.
        AhTable getHistoryTable(DockerImages_Extended image)
        {
            var table = new List<TabularData>()
            {
                new(image.Published_Date, "Published", WUtil.FormatUtcDateTime(image.Published_Date, DateTimeFormat.Full), "")
            };

            // For example, "feed1/nginx" gives ("feed1", "nginx"), and "nginx" gives (null,
            // "nginx").
            var proxy = ParseFeedAndRepository(image.Repository_Name);

            // The version key is the canonical tag name, falling back to the image digest when
            // that is null. The same key is used for every query below.
            var deployments = DB.Packages_GetPackageDeployments((int?)this.FeedId, image.Repository_Name, null, image.Canonical_Tag_Name ?? image.Image_Digest).AsEnumerable();
            // The extra query runs only when the name had a non-empty feed prefix. Without a
            // slash, Repository equals the full name, so this is skipped.
            if (image.Repository_Name != proxy.Repository && !string.IsNullOrEmpty(proxy.Feed))
            {
                deployments = deployments.Concat(DB.Packages_GetPackageDeployments((int?)this.FeedId, proxy.Repository, proxy.Feed, image.Canonical_Tag_Name ?? image.Image_Digest));
            }

            foreach (var d in deployments)
            {
                // Concatenating onto a null object yields just the string. For example, a target
                // "prod" and an application "app" give " to prod using app". With neither set, the
                // detail stays null.
                object detail = null;
                if (!string.IsNullOrEmpty(d.DeploymentTarget_Name))
                {
                    detail += $" to {d.DeploymentTarget_Name}";
                }
                if (!string.IsNullOrEmpty(d.Application_Name))
                {
                    detail += $" using {d.Application_Name}";
                }
                if (!string.IsNullOrEmpty(d.Url_Text))
                {
                    // When a URL exists, the text built so far becomes the text of a link that
                    // opens in a new tab.
                    detail = new A(d.Url_Text, detail) { Target = "_blank" };
                }
                if (!string.IsNullOrEmpty(d.Description_Text))
                {
                    // The description is rendered as markdown beneath the earlier detail.
                    detail = new SimplePageControl(
                        new Div(detail),
                        new MarkdownTextElement(d.Description_Text)
                    );
                }

                table.Add(new(d.Deployment_Date,
                    "Deployed",
                    WUtil.FormatFriendlyUserActionTime(d.DeployedBy_User_Name, d.Deployment_Date, DateTimeFormat.Full),
                    detail
                ));
            }

            var promotions = DB.Packages_GetPackagePromotions(
                image.Repository_Name,
                null,
                null,
                null,
                image.Canonical_Tag_Name ?? image.Image_Digest
            ).AsEnumerable();
            if (image.Repository_Name != proxy.Repository && !string.IsNullOrEmpty(proxy.Feed))
            {
                promotions = promotions.Concat(DB.Packages_GetPackagePromotions(
                    proxy.Repository,
                    proxy.Feed,
                    null,
                    null,
                    image.Canonical_Tag_Name ?? image.Image_Digest
                ));
            }

            foreach (var p in promotions)
            {
                // Promotions where neither the source nor the destination feed is the current feed
                // are skipped.
                if ((FeedId)p.From_Feed_Id != this.FeedId && (FeedId)p.To_Feed_Id != this.FeedId)
                    continue;

                // Each feed name links to the tag overview page in that feed, secured by the
                // ManageDockerRepository task for that feed's ID.
                ISimpleControl promDetail = new Div(
                    "from ",
                    new A(TagOverviewPage.BuildUrl((FeedId)p.From_Feed_Id, p.Package_Name, p.Version_Text), p.From_Feed_Name).ToSecuredLink(ProGetSecuredTask.ManageDockerRepository, p.From_Feed_Id, true),
                    "to ",
                    new A(TagOverviewPage.BuildUrl((FeedId)p.To_Feed_Id, p.Package_Name, p.Version_Text), p.To_Feed_Name).ToSecuredLink(ProGetSecuredTask.ManageDockerRepository, p.To_Feed_Id, true)
                );

                if (!string.IsNullOrEmpty(p.Comments_Text))
                {
                    promDetail = new SimplePageControl(
                        promDetail,
                        new MarkdownTextElement(p.Comments_Text)
                    );
                }

                table.Add(new(
                    p.Promoted_Date,
                    "Promoted",
                    WUtil.FormatFriendlyUserActionTime(p.PromotedBy_User_Name, p.Promoted_Date, DateTimeFormat.Full),
                    promDetail
                ));
            };

            foreach (var t in DB.DockerImages_GetTagsForImage(image.DockerImage_Id))
            {
                // The tag name is the detail, optionally followed by its comments as markdown.
                object detail = t.Tag_Name;
                if (!string.IsNullOrEmpty(t.Comments_Text))
                {
                    detail = new SimplePageControl(
                        detail,
                        new MarkdownTextElement(t.Comments_Text)
                    );
                }

                // A Tagged row is added only when a creation date exists and differs from the
                // tag's published date.
                if (t.Created_Date.HasValue && t.Created_Date != t.Published_Date)
                    table.Add(new(t.Created_Date.Value!, "Tagged", WUtil.FormatFriendlyUserActionTime(t.CreatedBy_User_Name, t.Created_Date, DateTimeFormat.Full), detail));
            }

            // OrderByDescending is stable, so rows with equal dates keep insertion order:
            // published, then deployments, promotions and tags.
            var htable = new AhTable(
                new AhTableHeaderRow("Action", "On", "Detail"),
                table.OrderByDescending(o => o.Item1)
                    .Select(o => new AhTableRow(o.Item2, o.Item3, o.Item4))
            );
            return htable;
        }

        // With a single sub-image, both the manifest list and that sub-image get their own tab.
        if (this.SingleSubImage != null)
        {
            content.Controls.Add(new TabbedContainer(
                new TabbedContent("Manifest List", new TitledContainer("Manifest List History", getHistoryTable(this.Image))),
                new TabbedContent("Primary Image", new TitledContainer("Primary Image History", getHistoryTable(this.SingleSubImage)))
            ));
        }
        else
        {
            content.Controls.Add(new TitledContainer("Image History", getHistoryTable(this.Image)));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Splits at the last slash, so "a/b/c" gives feed "a/b" and repository "c". Any slashes before
    /// the last one stay in the feed part.
    /// </summary>
    internal static (string Feed, string Repository) ParseFeedAndRepository(string fullName)
    {
        var slashIndex = fullName.LastIndexOf('/');
        if (slashIndex < 0)
        {
            return (null, fullName);
        }

        var feed_name = fullName.Substring(0, slashIndex);
        var repo_name = fullName.Substring(slashIndex + 1);
        return (Privobex.AH.NullIf(feed_name, string.Empty), repo_name);
    }
}

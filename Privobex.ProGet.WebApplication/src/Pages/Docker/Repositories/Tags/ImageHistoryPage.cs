/*
 * Builds the History tab for one Docker tag as a single timeline. It gathers four kinds of event
 * from the image and the database: the publish date, deployments, promotions and extra tag
 * creations. Each event is stored as a (Time, Action, On, Detail) tuple and then rendered in one
 * table, newest first. SplitFullName breaks a repository name into group and name so that records
 * filed under the split form are found too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("history")]
[SecuredTaskRequired(ProGetSecuredTask.View_Packages)]
internal sealed class ImageHistoryPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.History;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
    {
        return BuildTagUrl<ImageHistoryPage>(feedId, repositoryName, tag);
    }

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        // Action, On and Detail are typed as object so that each cell can hold plain text, a link
        // or a composite control.
        var events = new List<(DateTime Time, object Action, object On, object? Detail)>();

        events.Add((this.Image.Published_Date, "Published", WUtil.FormatUtcDateTime(this.Image.Published_Date, DateTimeFormat.Full), ""));

        // For a name such as "library/nginx" this yields group "library" and name "nginx"; both
        // parts are used below as a second lookup key.
        var parsedName = SplitFullName(this.RepositoryName);

        var deployments = DB.Packages_GetPackageDeployments(this.FeedId, this.RepositoryName, null, this.Tag).AsEnumerable();
        // The second query runs only when the name actually contains a non-empty group. Its rows
        // are appended to the first query's rows; the two result sets are not de-duplicated.
        if (this.RepositoryName != parsedName.Name && !string.IsNullOrEmpty(parsedName.Group))
            deployments = deployments.Concat(DB.Packages_GetPackageDeployments(this.FeedId, parsedName.Name, parsedName.Group, this.Tag));
        foreach (var d in deployments)
        {
            // Detail starts as null, and string concatenation treats null as empty. A target
            // "prod" and an application "web" therefore give " to prod using web", and neither
            // gives null.
            object? detail = null;
            if (!string.IsNullOrEmpty(d.DeploymentTarget_Name))
                detail += " to " + d.DeploymentTarget_Name;
            if (!string.IsNullOrEmpty(d.Application_Name))
                detail += " using " + d.Application_Name;
            // With a URL, the text built so far becomes a link that opens in a new tab.
            if (!string.IsNullOrEmpty(d.Url_Text))
                detail = new A(d.Url_Text, detail) { Target = "_blank" };

            // A description wraps the existing detail in a Div and places the rendered Markdown
            // after it.
            if (!string.IsNullOrEmpty(d.Description_Text))
                detail = new SimplePageControl(new Div(detail), new MarkdownTextElement(d.Description_Text));

            events.Add((d.Deployment_Date, "Deployed", WUtil.FormatFriendlyUserActionTime(d.DeployedBy_User_Name, d.Deployment_Date, DateTimeFormat.Full), detail));
        }

        // Feed is passed as null, so promotions from every feed are returned; the loop below
        // filters them.
        var promotions = DB.Packages_GetPackagePromotions(this.RepositoryName, null, null, null, this.Tag).AsEnumerable();
        if (this.RepositoryName != parsedName.Name && !string.IsNullOrEmpty(parsedName.Group))
            promotions = promotions.Concat(DB.Packages_GetPackagePromotions(parsedName.Name, parsedName.Group, null, null, this.Tag));
        foreach (var p in promotions)
        {
            // Keeps only promotions where this feed is the source or the target.
            if (this.FeedId != p.From_Feed_Id && this.FeedId != p.To_Feed_Id)
                continue;

            // Each feed link is wrapped by ToSecuredLink with View_Packages for that link's own
            // feed.
            ISimpleControl detail = new Div("from ", new A(TagOverviewPage.BuildUrl(p.From_Feed_Id, p.Package_Name, p.Version_Text), p.From_Feed_Name).ToSecuredLink(ProGetSecuredTask.View_Packages, p.From_Feed_Id), "to ", new A(TagOverviewPage.BuildUrl(p.To_Feed_Id, p.Package_Name, p.Version_Text), p.To_Feed_Name).ToSecuredLink(ProGetSecuredTask.View_Packages, p.To_Feed_Id));
            if (!string.IsNullOrEmpty(p.Comments_Text))
                detail = new SimplePageControl(detail, new MarkdownTextElement(p.Comments_Text));

            events.Add((p.Promoted_Date, "Promoted", WUtil.FormatFriendlyUserActionTime(p.PromotedBy_User_Name, p.Promoted_Date, DateTimeFormat.Full), detail));
        }

        foreach (var tag in DB.DockerImages_GetTagsForImage(this.Image.DockerImage_Id))
        {
            // Skips tags with no creation date. Tags created at exactly the publish time are
            // skipped too, so they add no separate row beside the Published event.
            if (tag.Created_Date == null || tag.Created_Date == tag.Published_Date)
                continue;

            object detail = tag.Tag_Name;
            if (!string.IsNullOrEmpty(tag.Comments_Text))
                detail = new SimplePageControl(detail, new MarkdownTextElement(tag.Comments_Text));

            // Created_Date.Value cannot fail here, because null dates were skipped above.
            events.Add((tag.Created_Date.Value, "Tagged", WUtil.FormatFriendlyUserActionTime(tag.CreatedBy_User_Name, tag.Created_Date, DateTimeFormat.Full), detail));
        }

        var table = new StyledTable(
            new StyledTableHeaderRow(
                "Action",
                "On",
                "Detail"
            ),
            from o in events.OrderByDescending(o => o.Time)
            select new StyledTableRow(
                o.Action,
                o.On,
                o.Detail
            )
        );

        content.Controls.Add(
            new TitledContainer(
                "Image History",
                table
            )
        );

        // All the work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Splits at the last '/'. "a/b/c" gives ("a/b", "c"), "c" gives (null, "c"), and "/c" gives
    /// (null, "c") because an empty group becomes null.
    /// </summary>
    internal static (string? Group, string Name) SplitFullName(string fullName)
    {
        int index = fullName.LastIndexOf('/');
        if (index < 0)
            return (null, fullName);

        return (AH.NullIf(fullName[..index], string.Empty), fullName[(index + 1)..]);
    }
}

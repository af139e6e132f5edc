/*
 * Creates a feed & project group or edits an existing one, depending on whether the optional
 * FeedGroupId query argument is given. All groups, feeds and projects are read once when the page
 * is built. In edit mode the name and the two tag boxes are filled with the group's current
 * values. On Save, one transaction creates or renames the group when the name changed and then
 * sets the group's members from the selected feeds and projects.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups;

[ModalPage]
[PageTitle("Create Feed & Project Group")]
[CanonicalUrl("/administrations/feeds/feed-groups/edit")]
[SecuredTaskRequired(ProGetSecuredTask.AdminFeeds)]
internal sealed class CreateOrEditFeedGroupPage : ProGetSimplePage
{
    /// <summary>
    /// Absent means create mode, and present means edit mode.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedGroupId { get; set; }

    public static string BuildUrl(int? feedGroupId = null)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditFeedGroupPage>(Arg(nameof(FeedGroupId), feedGroupId));
    }

    protected override void CreateChildControls()
    {
        if (this.FeedGroupId != null)
        {
            this.Title = "Edit Feed & Project Group";
        }

        // Is null in create mode or when no group has the given id, so the name field then starts
        // empty.
        var group = DB.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Id == this.FeedGroupId);

        var allFeeds = DB.Feeds_GetFeeds().OrderBy(f => f.Feed_Name).ToList();
        // The first argument offers every feed name; the second preselects none in create mode, or
        // in edit mode the feeds already in this group.
        var ddlFeeds = new TagTextBox(allFeeds.Select(f => f.Feed_Name), (this.FeedGroupId == null ? Array.Empty<Data.Tables.Feeds>() : allFeeds.Where(f => f.FeedGroup_Id == this.FeedGroupId)).Select(f => f.Feed_Name));

        var allProjects = DB.Projects_GetProjects().OrderBy(p => p.Project_Name).ToList();
        var ddlProjects = new TagTextBox(allProjects.Select(p => p.Project_Name), (this.FeedGroupId == null ? Array.Empty<Data.Tables.Projects>() : allProjects.Where(f => f.FeedGroup_Id == this.FeedGroupId)).Select(p => p.Project_Name));

        var txtName = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            Value = group?.FeedGroup_Name
        };

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new SlimFormField("Feeds:", ddlFeeds),
            new SlimFormField("Projects:", ddlProjects),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Tags hold names, so they are mapped back to ids here. ToDictionary
                        // throws if two loaded feeds or two projects share a name. A selected tag
                        // that is not among the loaded names throws KeyNotFoundException.
                        var nameLookup = allFeeds.ToDictionary(f => f.Feed_Name, f => f.Feed_Id);
                        var projectNameLookup = allProjects.ToDictionary(p => p.Project_Name, p => p.Project_Id);

                        using var context = new DB.Context();
                        context.BeginTransaction();
                        var name = txtName.Value.Trim();
                        // The group is written only when the trimmed name differs from the stored
                        // one. In create mode group is null, so any name differs and a null id is
                        // passed. When editing "Team A", an entry of " Team A " trims to "Team A",
                        // so the existing id is reused without a write.
                        var feedGroupId = !string.Equals(name, group?.FeedGroup_Name)
                            ? context.FeedGroups_CreateOrUpdateGroup(name, FeedGroup_Id: group?.FeedGroup_Id)!.Value
                            : group!.FeedGroup_Id;
                        // Members are passed as comma-joined ids. For example, selected feeds with
                        // ids 3 and 7 give "3,7", and no selection gives an empty string.
                        context.FeedGroups_SetGroupMembership(
                            feedGroupId,
                            string.Join(",", ddlFeeds.SelectedTags.Select(t => nameLookup[t])),
                            string.Join(",", ddlProjects.SelectedTags.Select(t => projectNameLookup[t]))
                        );

                        // The group write and the membership change are committed together.
                        context.CommitTransaction();
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

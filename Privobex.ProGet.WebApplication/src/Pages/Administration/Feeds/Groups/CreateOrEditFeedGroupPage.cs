/*
 * Modal form that either creates a feed group or edits the one given by the optional FeedGroupId,
 * setting its name and the feeds that belong to it. The Save callback writes the name and the
 * membership in one transaction on a single Context. It maps the chosen feed names back to feed
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups
{
    [ModalPage]
    [PageTitle("Create Feed Group")]
    [CanonicalUrl("/administrations/feeds/feed-groups/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.Inheritable)]
    internal sealed class CreateOrEditFeedGroupPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedGroupId { get; set; }

        public static string BuildUrl(int? feedGroupId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditFeedGroupPage>(Arg(nameof(FeedGroupId), feedGroupId));

        protected override void CreateChildControls()
        {
            // With no FeedGroupId the lifted comparison is never true, so group stays null and the
            // form creates a new group.
            var group = DB.FeedGroups_GetGroups()
                .FirstOrDefault(g => g.FeedGroup_Id == this.FeedGroupId);

            var allFeeds = DB.Feeds_GetFeeds(true)
                .OrderBy(f => f.Feed_Name)
                .ToList();

            // A new group starts with no feeds preselected.
            var feedsInGroup = FeedGroupId == null ? [] : allFeeds.Where(f => f.FeedGroup_Id == FeedGroupId);

            var txtName = new AhTextInput
            {
                MaxLength = 50,
                Required = true,
                Value = group?.FeedGroup_Name
            };

            var ddlFeeds = new TagTextBox(
                allFeeds.Select(f => f.Feed_Name),
                feedsInGroup.Select(f => f.Feed_Name)
            );

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Feeds:", ddlFeeds),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Selected tags come back as feed names, so this map turns them into ids.
                        Dictionary<string, int> nameLookup = allFeeds.ToDictionary(f => f.Feed_Name, f => f.Feed_Id);

                        // ensure that group name and all feeds are assigned in same commit
                        using var context = new Context();
                        context.BeginTransaction();
                        var trimmedName = txtName.Value.Trim();
                        // The create-or-update call runs only when the trimmed name differs from
                        // the stored one. A new group, with a null id, is created. Group 7 renamed
                        // from "Build" to "Builds" is updated under id 7. An unchanged name reuses
                        // the existing id.
                        var groupId = !string.Equals(trimmedName, group?.FeedGroup_Name) ? context.FeedGroups_CreateOrUpdateGroup(trimmedName, @group?.FeedGroup_Id).Value : group!.FeedGroup_Id;

                        // Ids are sent as one comma-joined string, so tags mapping to 3 and 9 give
                        // "3,9". A tag that is not in nameLookup throws before CommitTransaction
                        // is reached.
                        context.FeedGroups_SetGroupMembership(groupId, string.Join(",", ddlFeeds.SelectedTags.Select(t => nameLookup[t])));
                        context.CommitTransaction();

                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Modal form for a Maven feed's index-generation settings: how many days between runs, an hour
 * window in which a run may start, and an on/off switch. The controls are filled from the feed's
 * extended row. Save parses them back and passes them to MavenFeeds_UpdateIndexingMode, then
 * closes the modal. Both hour lists come from GetHours, so their values are the hour numbers "0"
 * to "23", which the stored window fields must match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Data.Common;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.ClientDependency;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [CanonicalUrl("/administration/feeds/maven/update-indexing-mode")]
    [PageTitle("Change Indexing Mode"), ModalPage]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    internal sealed class UpdateMavenIndexingModePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return BuildBaseUrl<UpdateMavenIndexingModePage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // First() throws InvalidOperationException when no Maven row comes back for FeedId.
            Tables.MavenFeeds_Extended feed = StoredProcs.Feeds_GetMavenFeed(this.FeedId, null).Execute().MavenFeeds_Extended.First();

            var btnCleanup = new PostBackButtonLink
            {
                InnerText = "Save"
            };

            // The box accepts at most five characters and must validate as an integer. The Save
            // handler's int.Parse throws FormatException if a non-integer reaches it.
            var txtUpdateFrequency = new ValidatingTextBox
            {
                Text = feed.IndexUpdateFrequency_Days.ToString(),
                Type = ValidationDataType.Integer,
                Required = true,
                MaxLength = 5,
                Width = 100
            };

            var ddlFromHours = new DropDownList
            {
                Width = 100
            };
            // Each list gets its own ListItem objects from a separate GetHours call.
            ddlFromHours.Items.AddRange(GetHours());
            // Setting SelectedValue to a value with no matching item, such as a stored hour
            // outside 0–23, throws ArgumentOutOfRangeException.
            ddlFromHours.SelectedValue = feed.IndexUpdateWindowStart_Hours.ToString();

            var ddlToHours = new DropDownList
            {
                Width = 100
            };
            ddlToHours.Items.AddRange(GetHours());
            ddlToHours.SelectedValue = feed.IndexUpdateWindowEnd_Hours.ToString();

            var chkEnabled = new CheckBox
            {
                Text = "Enable index generation",
                Checked = (bool)(YNIndicator)feed.IndexUpdateEnabled_Indicator
            };

            btnCleanup.Click += delegate
            {
                // The arguments are passed in this order: frequency, start hour, end hour, a null
                // argument, then the enabled indicator. The hour values come straight from the
                // list values set in GetHours.
                StoredProcs.MavenFeeds_UpdateIndexingMode(
                    FeedId,
                    int.Parse(txtUpdateFrequency.Text),
                    int.Parse(ddlFromHours.SelectedValue),
                    int.Parse(ddlToHours.SelectedValue),
                    null,
                    (string)(YNIndicator)chkEnabled.Checked
                ).Execute();

                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Update frequency:", txtUpdateFrequency, " days")
                {
                    HelpText = "Determines how often a Maven index is generated for this feed."
                },
                new SlimFormField("Update between:", ddlFromHours, " and ", ddlToHours)
                {
                    HelpText = "Provides a window of time in which an index generation is allowed to begin. If the start and end times are the same, then index generation can occur at any time of day."
                },
                new SlimFormField("Options:", chkEnabled)
                {
                    HelpText = "If index generation is disabled, all other settings on the page are ignored."
                },
                new ActionButtonContainer(
                    btnCleanup,
                    new CloseModalButtonLink()
                )
            );
        }

        private static IEnumerable<ListItem> GetHours()
        {
            // Each hour is added to today's midnight to produce a culture-formatted label. For
            // example, h = 13 gives text "1:00 PM" under en-US and value "13".
            return from h in Enumerable.Range(0, 24)
                   let date = System.DateTime.Today
                   select new ListItem(date.AddHours(h).ToShortTimeString(), h.ToString());
        }
    }
}

/*
 * Creates a feed adapter from a name and an XML configuration entered in a modal form. On submit,
 * the XML is deserialized into an AdapterBase only to work out its kind. The name, that kind label
 * and the raw XML text are then stored for the feed from the query string, and the modal closes.
 */
using System.ComponentModel;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Extensibility.Adapters;
using Privobex.ProGet.Extensibility.Adapters.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [CanonicalUrl("/administration/feeds/feed-adapter")]
    [PageTitle("Create Feed Adapter")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageFeeds)]
    [ModalPage]
    internal sealed class CreateAdapterPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Nullable like IScopedByFeed.FeedId, so this property can serve as that interface member
        /// directly.
        /// </summary>
        [QueryStringArgument]
        public int? FeedId { get; set; }

        public static string BuildUrl(int feedId) => BuildBaseUrl<CreateAdapterPage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            // The name is required and capped at 50 characters; the form text calls it the
            // adapter's unique key within its feed.
            var txtFeedAdapterName = new ValidatingTextBox { Required = true, MaxLength = 50 };
            var txtFeedConfiguration = new ValidatingTextBox { TextMode = TextBoxMode.MultiLine, Wrap = true, Rows = 5, Required = true };

            var btnCreate = new PostBackButtonLink { InnerText = "Create Feed Adapter" };
            btnCreate.Click += delegate
            {
                // Exceptions from deserialization are not caught here, so nothing is stored for
                // XML that fails to deserialize.
                var adapter = Persistence.DeserializeFromPersistedObjectXml<AdapterBase>(txtFeedConfiguration.Text);
                // The kind comes from the first matching base type, checked in the order OData,
                // Push, Download; an adapter of none of these is stored with a null kind. The
                // stored configuration is the text as entered, not a re-serialized adapter.
                StoredProcs.FeedAdapters_CreateOrUpdateFeedAdapter(
                    this.FeedId,
                    null,
                    txtFeedAdapterName.Text,
                    adapter is ODataAdapterBase
                        ? "OData"
                        : adapter is AfterPushPackageAdapterBase
                        ? "Push"
                        : adapter is BeforeDownloadPackageAdapterBase
                        ? "Download"
                        : null,
                    txtFeedConfiguration.Text
                ).ExecuteNonQuery();

                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Feed Adapter Information",
                                Text = "The name is used to uniquely identify an adapter within a feed. The configuration the XML-based representation of the adapter."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Adapter Name:",
                                    Controls = { txtFeedAdapterName }
                                },
                                new StyledFormField
                                {
                                    LabelText = "Adapter Configuration (XML):",
                                    Controls = { txtFeedConfiguration }
                                }
                            }
                        }
                    }
                },
                new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Builds a modal administration page that edits the persisted settings of one user directory and
 * lets an administrator test those settings before saving them. CreateChildControls loads the
 * directory row by DirectoryId, deserializes its stored XML into a UserDirectoryBase, and creates
 * one text box for each public instance property marked Persistent. Every Test button and the Save
 * button first copy the text boxes back onto that same deserialized object by reflection, so the
 * tests run against unsaved edits. Save then serializes the object back to XML, stores it under
 * the same id and closes the modal window. The test buttons only change their own result text and
 * the shared error box.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    /// <summary>
    /// The page requires the ManageSecurity task and opens as a modal; the DirectoryId query
    /// argument selects which stored directory is edited.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/security/configure-directory")]
    [PageTitle("Configure User Directory")]
    [SecuredTaskRequired(SecuredTask.ManageSecurity)]
    internal sealed class ConfigureUserDirectoryPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Bound from the query string under the name "DirectoryId", which is the same name
        /// BuildUrl writes.
        /// </summary>
        [QueryStringArgument]
        public int DirectoryId { get; set; }

        /// <summary>
        /// Builds the page URL with directoryId as the DirectoryId query argument that the property
        /// above reads.
        /// </summary>
        public static string BuildUrl(int directoryId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureUserDirectoryPage>(Arg("DirectoryId", directoryId));
        }

        protected override void CreateChildControls()
        {
            // First throws InvalidOperationException when no stored directory has this id, so the
            // page fails instead of showing an empty form.
            var directory = DB.UserDirectories_GetDirectories().First(d => d.UserDirectory_Id == this.DirectoryId);

            // One error box is shared by all three tests; it stays hidden until a test catches an
            // exception.
            var ctlTest = new InfoBox { Visible = false };
            this.MainContent.Add(ctlTest);

            // Each test has its own result area, and only that test's click handler fills it.
            var ctlTestSearchResults = new LiteralHtml();
            var ctlTestGetPrincipalResults = new LiteralHtml();
            var ctlTestIsMemberOfGroupResults = new LiteralHtml();

            // The stored XML must describe a UserDirectoryBase, or the cast throws. Every handler
            // below edits this one instance, and Save persists it.
            var userDirectory = (UserDirectoryBase)Persistence.DeserializeFromPersistedObjectXml(directory.UserDirectory_Configuration);
            // DeclaredOnly limits each type that GetBaseTypes returns to the public instance
            // properties it declares itself. Only properties with PersistentAttribute are kept,
            // sorted by name, and each is paired with a text box pre-filled from its current
            // value; a null value shows as an empty box.
            var properties = from a in userDirectory.GetType().GetBaseTypes().SelectMany(t => t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly), (t, p) => new { t, p })
                             where a.p.GetCustomAttribute<PersistentAttribute>() != null
                             orderby a.p.Name
                             select new { a.p, Value = a.p.GetValue(userDirectory, null) } into t
                             select new { Info = t.p, TextBox = new ValidatingTextBox { Text = t.Value?.ToString() ?? "" } };
            // The query is materialized once so that the text boxes added to the page are the same
            // instances the click handlers read back. Enumerating the query again would build new
            // boxes holding the stored values instead of the posted edits.
            var propertyList = properties.ToList();

            // When there are no Persistent properties, the form shows a note instead of fields,
            // and the tests and Save work on the object unchanged.
            if (propertyList.Count == 0)
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, new P("This user directory does not have any properties to configure."))
                );
            }
            else
            {
                // Each field is labelled with the property name plus a colon, so a property named
                // Port shows as "Port:".
                foreach (var property in propertyList)
                    this.MainContent.Add(new SlimFormField(property.Info.Name + ":", property.TextBox));
            }

            var txtSearch = new ValidatingTextBox { Width = 320, DefaultText = "search users and groups" };
            var btnSearch = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            btnSearch.Click += (s, e) =>
            {
                try
                {
                    // Convert.ChangeType turns each box's text into its property's type, for
                    // example "389" into an int. Text that does not convert, such as "abc" for an
                    // int, throws and is reported through the catch block below.
                    foreach (var property in propertyList)
                        property.Info.SetValue(userDirectory, Convert.ChangeType(property.TextBox.Text, property.Info.PropertyType), null);

                    // FindPrincipals merges matching users and groups. ToList runs the search
                    // inside the try, so directory errors are caught here.
                    var results = userDirectory.FindPrincipals(txtSearch.Text).ToList();
                    if (results.Count == 0)
                    {
                        ctlTestSearchResults.Text = "No users or groups found.";
                    }
                    else
                    {
                        // Each match is shown HTML-encoded as "DisplayName (Name)", with one match
                        // per line.
                        ctlTestSearchResults.Text = string.Join(
                            "<br/>",
                            results.Select(r => HttpUtility.HtmlEncode(r.DisplayName + " (" + r.Name + ")"))
                        );
                    }
                }
                catch (Exception ex)
                {
                    // On failure the earlier result is cleared, and the exception message is added
                    // to the shared error box, which is then made visible.
                    ctlTestSearchResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var txtGetPrincipal = new ValidatingTextBox { Width = 320, DefaultText = "principal name" };
            var btnGetPrincipal = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            btnGetPrincipal.Click += (s, e) =>
            {
                try
                {
                    foreach (var property in propertyList)
                        property.Info.SetValue(userDirectory, Convert.ChangeType(property.TextBox.Text, property.Info.PropertyType), null);

                    // TryGetPrincipal returns null when nothing matches, and the branch below
                    // reports that case as not found.
                    var results = userDirectory.TryGetPrincipal(txtGetPrincipal.Text);
                    if (results == null)
                    {
                        ctlTestGetPrincipalResults.Text = "No users or groups found.";
                    }
                    else
                    {
                        ctlTestGetPrincipalResults.Text = HttpUtility.HtmlEncode(results.DisplayName + " (" + results.Name + ")");
                    }
                }
                catch (Exception ex)
                {
                    ctlTestGetPrincipalResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var txtIsMemberOfGroup = new ValidatingTextBox { Width = 320, DefaultText = "group name" };
            var btnIsMemberOfGroup = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            btnIsMemberOfGroup.Click += (s, e) =>
            {
                try
                {
                    foreach (var property in propertyList)
                        property.Info.SetValue(userDirectory, Convert.ChangeType(property.TextBox.Text, property.Info.PropertyType), null);

                    var result = userDirectory.TryGetPrincipal(txtGetPrincipal.Text);
                    if (result == null)
                    {
                        ctlTestIsMemberOfGroupResults.Text = "No users or groups found.";
                    }
                    else
                    {
                        // Shows True or False, the result of IsMemberOfGroup for the group name
                        // entered in this row.
                        ctlTestIsMemberOfGroupResults.Text = result.IsMemberOfGroup(txtIsMemberOfGroup.Text).ToString();
                    }
                }
                catch (Exception ex)
                {
                    ctlTestIsMemberOfGroupResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            // Copies the edits onto the object, then stores its description and its re-serialized
            // XML, passing the current DirectoryId.
            btnSave.Click += (s, e) =>
            {
                foreach (var property in propertyList)
                    property.Info.SetValue(userDirectory, Convert.ChangeType(property.TextBox.Text, property.Info.PropertyType), null);

                DB.UserDirectories_CreateOrUpdateDirectory(
                    userDirectory.GetDescription(),
                    Persistence.SerializeToPersistedObjectXml(userDirectory),
                    this.DirectoryId
                );

                // This line runs only if saving returned without throwing.
                this.CloseModalWindow();
            };

            // The test rows come after the property fields, so the page reads from top to bottom
            // as settings, tests, then Save and Close.
            this.MainContent.Add(
                new SlimFormField(
                    "Test search:",
                    txtSearch,
                    btnSearch,
                    new Div(ctlTestSearchResults)
                ),
                new SlimFormField(
                    "Test get principal:",
                    txtGetPrincipal,
                    btnGetPrincipal,
                    new Div(ctlTestGetPrincipalResults)
                ),
                new SlimFormField(
                    "Test is member of group:",
                    txtIsMemberOfGroup,
                    btnIsMemberOfGroup,
                    new Div(ctlTestIsMemberOfGroupResults)
                ),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Renders a modal form for creating a user directory or editing a stored one, plus two live test
 * panels that query the directory as currently configured on the form. When an id is given, the
 * stored row is deserialized into an instance and its editor is bound to it. When only a type is
 * given, an empty editor for that type is used. The instance, editor and results div are locals
 * captured by the three postback closures, so each test or save first writes the form's values
 * into the same instance. Saving serializes that instance to XML, stores it under a validated
 * name, clears the security cache, then redirects or closes the modal.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 600)]
    [PageTitle("Configure User Directory")]
    [CanonicalUrl("/administration/security/directories/edit")]
    internal sealed class CreateOrEditUserDirectoryPage : ProGetSimplePage
    {
        /// <summary>
        /// The id overload opens an existing directory for editing; the type overload starts a new
        /// directory of that type and can carry a page to go to after saving.
        /// </summary>
        public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
        public static string BuildUrl(Type type, string returnUrl = null) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type), Arg("ReturnUrl", returnUrl));

        /// <summary>
        /// Bound from a type name in the query string; only used to pick the editor when no
        /// UserDirectoryId is given.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? UserDirectoryId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// UserDirectoryId takes priority over Type; with neither argument the page throws rather
        /// than rendering a form.
        /// </summary>
        protected override void CreateChildControls()
        {
            UserDirectory instance;
            ExtensionEditor editor;
            Data.Tables.UserDirectories dir;

            if (this.UserDirectoryId != null)
            {
                dir = DB.UserDirectories_GetDirectories().FirstOrDefault(u => u.UserDirectory_Id == this.UserDirectoryId);

                try
                {
                    instance = Factory.CreateUserDirectory(dir);
                }
                catch (Exception ex)
                {
                    // The error box replaces the whole form, and the early return below keeps the
                    // rest of the method from building controls around an instance that does not
                    // exist.
                    AhControls.Add(this.MainContent, InfoBox.Error(
                        new SimpleHtml.P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: ProGet.Service.exe resetadminpassword"),
                        new SimpleHtml.P("The underlying error was: " + ex.Message)
                    ), new Layout.ActionButtonContainer(new ButtonLinks.CloseModalButtonLink()));
                    LogSink.LogError(this, ex);
                    return;
                }

                // The type comes from the deserialized instance, so a Type query argument sent
                // alongside an id has no effect.
                this.Type = instance.GetType();

                editor = UserDirectoryEditor.GetEditor(this.Type);
                // Fills the editor's fields from the stored instance so the form opens with its
                // current settings.
                editor.BindToInstance(instance);
            }
            else if (this.Type != null)
            {
                // For a new directory there is no row or instance yet; the closures create the
                // instance when first needed.
                dir = null;
                instance = null;
                editor = UserDirectoryEditor.GetEditor(this.Type);
            }
            else
                throw new ArgumentNullException("UserDirectoryId");

            // If the type has no DisplayName attribute the title is just "Edit ".
            this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

            var txtName = new AhTextInput
            {
                Value = dir?.UserDirectory_Name,
                Placeholder = this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = name =>
                {
                    // A blank name is replaced with the same fallback the save handler uses
                    // (display name, else type name), so what is checked matches what would be
                    // stored.
                    name = AH.CoalesceString(name, this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);
                    // Names are compared trimmed and case-insensitively, skipping the directory
                    // being edited, so keeping its own name passes: a stored " Corp " clashes with
                    // a typed "corp". For a new directory UserDirectoryId is null, so the id test
                    // is true for every row and all names are checked.
                    var dirs = DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != this.UserDirectoryId && string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (dirs.Any())
                        return new ValidationResults(false, "Another directory is using that name.");
                    return new ValidationResults(true);
                }
            };

            // Starts hidden and is shared by both test buttons; each handler appends its result
            // boxes and then shows it.
            var divSearchResults = new SimpleHtml.Div { Visible = false, ID = "ctlSearchResultsContainer" };

            var txtTestSearch = new AhTextInput { Style = "width: 80%", Placeholder = "A search string such as \"admi\"" };
            var btnTestSearch = new ButtonLinks.PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    // Creates the instance only for new directories, then copies the unsaved form
                    // values in, so the test runs against what is on screen, not what is stored.
                    instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);

                    // Collects any messages the directory emits during the call, so they can be
                    // shown in a text area under the result.
                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // ToList runs the search inside the try, so failures while enumerating are
                    // reported in the error box instead of escaping the handler.
                    var results = instance.FindPrincipals(txtTestSearch.Value).ToList();
                    if (results.Count == 0)
                        divSearchResults.Controls.Add(InfoBox.Warning(new SimpleHtml.P("No users or groups found for ", new Element("code", txtTestSearch.Value))));
                    else
                        divSearchResults.Controls.Add(
                            InfoBox.Success(
                                new SimpleHtml.P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                                new SimpleHtml.Ul(
                                    results.Select(r => new SimpleHtml.Li(
                                        r is IUserDirectoryGroup ? "[G] " : "", r.Name, " (" + (r.DisplayName ?? r.Name) + ")"
                                    ))
                                )
                            )
                        );
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new SimpleHtml.P("Error: " + ex.Message)));
                }
                if (log.Length > 0)
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });
                divSearchResults.Visible = true;
            });

            var txtTestUser = new AhTextInput { Style = "width: 80%", Placeholder = "Full user name, such as \"Administrator\"" };
            var txtTestUserGroup = new AhTextInput { Style = "width: 80%", Placeholder = "(Optional) Full group name, such as \"Administrators\"" };
            var btnTestUser = new ButtonLinks.PostBackButtonLink("Test", () =>
            {
                var log = new StringBuilder();
                try
                {
                    instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                    editor.WriteToInstance(instance);

                    instance.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                    // TryGetUser returns null when the user is not found, which is reported as a
                    // warning rather than an error.
                    var results = instance.TryGetUser(txtTestUser.Value);
                    if (results == null)
                    {
                        divSearchResults.Controls.Add(InfoBox.Warning(new SimpleHtml.P("User ", new Element("code", txtTestUser.Value), " not found.")));
                        return;
                    }

                    divSearchResults.Controls.Add(
                        InfoBox.Success(
                            new SimpleHtml.P("User ", new Element("code", txtTestUser.Value), " found: "),
                                new SimpleHtml.Ul(
                                new SimpleHtml.Li("Name: ", results.Name ?? ""),
                                new SimpleHtml.Li("EmailAddress: ", results.EmailAddress ?? ""),
                                new SimpleHtml.Li("DisplayName: ", results.DisplayName ?? "")
                            )
                        )
                    );

                    // The membership check runs only when a group name was typed, and only after
                    // the user was found.
                    if (!string.IsNullOrEmpty(txtTestUserGroup.Value))
                    {
                        if (results.IsMemberOfGroup(txtTestUserGroup.Value))
                            divSearchResults.Controls.Add(InfoBox.Success(new SimpleHtml.P("Member of ", new Element("code", txtTestUserGroup.Value))));
                        else
                            divSearchResults.Controls.Add(InfoBox.Warning(new SimpleHtml.P("Is not member of ", new Element("code", txtTestUserGroup.Value))));
                    }
                }
                catch (Exception ex)
                {
                    divSearchResults.Controls.Add(InfoBox.Error(new SimpleHtml.P("Error: " + ex.Message)));
                }
                if (log.Length > 0)
                    divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });
                divSearchResults.Visible = true;
            });

            var btnSave = new ButtonLinks.PostBackButtonLink("Save", () =>
            {
                // The same lazy creation and form write as the test handlers, so the saved XML
                // reflects the submitted values.
                instance ??= (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(instance);

                // A blank or whitespace-only name falls back to the placeholder, which is the
                // type's display name or its type name.
                var name = AH.NullIf(txtName.Value?.Trim(), "") ?? txtName.Placeholder.Trim();
                var xml = instance.SerializeToPersistedObjectXml();
                // A null UserDirectoryId makes this a create; otherwise the existing row is
                // updated.
                int id = DB.UserDirectories_CreateOrUpdateDirectory(name, xml, null, this.UserDirectoryId)!.Value;

                // Clears the web security cache after the write so later requests see the new
                // directory configuration.
                Privobex.ProGet.Web.Security.WebSecurity.ClearCache();

                // Only paths starting with a single "/" are followed; "//host" and "/\host" are
                // rejected because browsers can treat them as links to another host.
                if (this.ReturnUrl != null && this.ReturnUrl.StartsWith("/") && !this.ReturnUrl.StartsWith("//") && !this.ReturnUrl.StartsWith("/\\"))
                {
                    Context.Response.Redirect(this.ReturnUrl);
                    return;
                }

                CloseModalWindow(true);
            });

            AhControls.Add(this.MainContent,
                new SlimFormField("Type:", txtName.Placeholder),
                new SlimFormField("Directory name:", txtName),
                editor.EditorControl,
                new SlimFormField("Test search:", txtTestSearch),
                btnTestSearch,
                new SlimFormField("Test user:", txtTestUser),
                new SlimFormField("Test group:", txtTestUserGroup),
                btnTestUser,
                divSearchResults
            );

            // The "Other Types" link appears only when creating, since an existing directory's
            // type comes from its stored data.
            this.MainContent.Add(new Layout.ActionButtonContainer(
                new Layout.LeftAlignedButtonContainer(
                    new ButtonLinks.ButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Other Types") { Visible = (this.UserDirectoryId == null), Color = ButtonLinks.ButtonColor.Blue, Solid = true }
                ),
                btnSave,
                new ButtonLinks.CloseModalButtonLink()
            ));
        }
    }
}

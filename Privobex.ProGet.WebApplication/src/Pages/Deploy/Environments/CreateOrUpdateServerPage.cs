/*
 * Builds a modal form for adding or editing a deploy server. When ServerId is given, the form is
 * filled from the stored server record; otherwise it starts empty for a new server. On Save, the
 * handler first creates any typed environment names that are not already known. It then turns the
 * chosen environment names into IDs and creates or updates the server through a stored procedure.
 * If a password was typed, it sends that password to the background service as a message. Any
 * failure shows in an error box and leaves the modal open; the modal closes only after every step
 * succeeds.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageServers)]
    [CanonicalUrl("/environments/edit-server")]
    [PageTitle("Add ProGet Deploy Server")]
    [ModalPage]
    internal sealed class CreateOrUpdateServerPage : ProGetPageBase
    {
        /// <summary>
        /// A value here switches the page into edit mode; with no value, Save creates a new server.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        /// <summary>
        /// When set, that environment is preselected in the environments tag box, for example when
        /// the page is opened from one environment.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// Pass serverId to open the editor for an existing server, and environmentId to preselect
        /// an environment.
        /// </summary>
        public static string BuildUrl(int? serverId = null, int? environmentId = null)
        {
            return BuildBaseUrl<CreateOrUpdateServerPage>(Arg("ServerId", serverId), Arg("EnvironmentId", environmentId));
        }

        protected override void CreateChildControls()
        {
            var txtName = new ValidatingTextBox { Required = true, MaxLength = 50 };
            var txtAddress = new ValidatingTextBox { Required = true, MaxLength = 255 };
            var chkSsl = new CheckBox { Text = "Use SSL" };
            // A blank port is allowed: the save handler falls back to 5985 whenever Int.ParseN
            // returns null.
            var txtPort = new ValidatingTextBox { DefaultText = "5985", Type = ValidationDataType.Integer, MaxLength = 5 };
            var txtUserName = new ValidatingTextBox { Required = true, MaxLength = 250 };
            // A password is required only when creating. When editing, the box shows "unchanged"
            // as a hint, and leaving it empty keeps the stored password, because Save sends a
            // password only when the text is non-empty.
            var txtPassword = new ValidatingTextBox { TextMode = TextBoxMode.Password, Required = this.ServerId == null, DefaultText = this.ServerId != null ? "unchanged" : string.Empty };
            var txtChocolateyPath = new ValidatingTextBox{MaxLength = 260, DefaultText = @"C:\Chocolatey\bin"};
            // Every existing server target is offered as a suggestion, and users may also type new
            // targets.
            var txtTargets = new TagTextBox { Width = 461, AllowTagCreation = true, Tags = StoredProcs.Servers_GetServerTargets().Execute().Select(t => t.Server_Target) };
            var allEnvironments = StoredProcs.Environments_GetEnvironments().Execute().Environments;
            // Users can create new environments from this box only if they are also allowed to
            // manage environments.
            var txtEnvironments = new TagTextBox { Width = 461, AllowTagCreation = WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageEnvironments), Tags = allEnvironments.Select(e => e.Environment_Name) };
            // First throws if no environment has the given EnvironmentId.
            if (this.EnvironmentId != null)
                txtEnvironments.SelectedTags.Add(allEnvironments.Where(e => e.Environment_Id == this.EnvironmentId).Select(e => e.Environment_Name).First());
            var otherEnvironmentNames = Enumerable.Empty<string>();

            if (this.ServerId != null)
            {
                // First assumes the server row exists; if it doesn't, loading the page throws.
                var server = StoredProcs.Servers_GetServer(this.ServerId).Execute();
                var values = server.Servers.First();
                var targets = server.ServerTargets.Select(t => t.Server_Target);
                // These are the environments the server already belongs to, and they are
                // preselected below.
                otherEnvironmentNames = server.EnvironmentServers_Extended.Select(e => e.Environment_Name);

                txtName.Text = values.Server_Name;
                txtAddress.Text = values.Server_Address;
                chkSsl.Checked = values.Ssl_Indicator == "Y";
                // The default port is shown blank so that it displays as the default text. For
                // example, 5985 shows as blank, while 5986 shows as "5986".
                txtPort.Text = values.Server_Port != 5985 ? values.Server_Port.ToString() : string.Empty;
                txtUserName.Text = values.UserName_Text;
                // The Chocolatey path gets the same treatment: a stored value equal to the default
                // shows blank.
                txtChocolateyPath.Text = (values.ChocolateyBin_Path != txtChocolateyPath.DefaultText) ? values.ChocolateyBin_Path : string.Empty;
                txtTargets.SelectedTags.AddRange(targets);
                txtEnvironments.SelectedTags.AddRange(otherEnvironmentNames);
                this.Title = "Edit " + values.Server_Name + " Server";
            }

            // Stays hidden until the Save handler adds a message to it.
            var ctlErrorBox = new InfoBox(InfoBox.InfoBoxTypes.Error) { Visible = false };
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
            };

            btnSave.Click += (s, e) =>
            {
                // Creates an environment for each selected name that is not among the offered
                // tags, comparing without regard to case. For example, typing "qa" when "QA"
                // already exists creates nothing. Passing a null ID means create.
                foreach (var newEnv in txtEnvironments.SelectedTags.Except(txtEnvironments.Tags, StringComparer.OrdinalIgnoreCase))
                    StoredProcs.Environments_CreateOrUpdateEnvironment(null, newEnv).Execute();

                int serverId;

                try
                {
                    // Environments are read again so that ones created just above can be matched.
                    // Names are matched to IDs ignoring case, and names with no match are dropped.
                    // For example, environments 3 and 7 give "3,7".
                    string envIdsCSV = string.Join(",", txtEnvironments.SelectedTags
                        .Join(StoredProcs.Environments_GetEnvironments().Execute().Environments, n => n, v => v.Environment_Name, (n, v) => v.Environment_Id, StringComparer.OrdinalIgnoreCase));

                    // A null ServerId creates a server and a value updates it. SSL is stored as
                    // "Y" or "N", targets are joined with spaces, and the returned Value is the
                    // server's ID, which the password step needs.
                    serverId = StoredProcs.Servers_CreateOrUpdateServer(this.ServerId, txtName.Text, txtAddress.Text, chkSsl.Checked ? "Y" : "N", Int.ParseN(txtPort.Text) ?? 5985, txtUserName.Text, txtChocolateyPath.Text, string.Join(" ", txtTargets.SelectedTags), envIdsCSV).Execute()
                    .Value;
                }
                catch (Exception e2)
                {
                    // The error message is shown in the form and the modal stays open so the user
                    // can correct the input.
                    ctlErrorBox.Controls.Add(new P("Error creating the server: " + e2.Message));
                    ctlErrorBox.Visible = true;
                    return;
                }

                // An empty password skips this step, which is how editing keeps the existing
                // password.
                if (!string.IsNullOrEmpty(txtPassword.Text))
                {
                    try
                    {
                        // The password goes to the background service as a message, not into the
                        // server record, and the call waits for a reply.
                        WUtil.Service.Messenger.SendMessageWithResponse(new SetServerPasswordMessage(serverId, txtPassword.Text));
                    }
                    catch (Exception e2)
                    {
                        ctlErrorBox.Controls.Add(new P("Unable to set service password. This probably indicates that the web application couldn't communicate with the ProGet service. The error message was: " + e2.Message));
                        ctlErrorBox.Visible = true;
                        return;
                    }
                }

                // This runs only after the save succeeded and the password step, if any, succeeded
                // too.
                this.CloseModalWindow(false);
            };

            MainContent.Add(
                ctlErrorBox,
                new SlimFormField("Name", txtName),
                new SlimFormField("Network Address", new Div(new P("Address:"), txtAddress), new Div(new P("Port:"), txtPort), new P(chkSsl))
                {
                    HelpText = "This information determines how ProGet Deploy will connect to this server using remote PowerShell. Leave the port blank to use the default (5985)."
                },
                new SlimFormField("Credentials", new Div(new P("User Name:"), txtUserName), new Div(new P("Password:"), txtPassword))
                {
                    HelpText = "A user account with administrator privileges on the server is required for ProGet Deploy to connect to it. " +
                               "This should be in standard Domain\\User format."
                },
                new SlimFormField("Chocolatey Bin Path", txtChocolateyPath)
                {
                    HelpText =
                        "Specify the location of the Chocolatey bin path on this server. " +
                        @"If not specified, %SYSDRIVE%\Chocolatey\bin is used. " +
                        @"Additionally by default, the executable ""cinst"" will be used. " +
                        @"You may also supply a full path to cinst.bat or cinst.exe depending on the version of Chocolatey installed on the server."                        
                },
                new SlimFormField("Environments", txtEnvironments)
                {
                    HelpText = "Environments are used to determine the servers that packages will be deployed to when a deployment is executed in a certain environment."
                },
                new SlimFormField("Server Targets", txtTargets)
                {
                    HelpText = "Server targets allow certain packages to only be deployed to servers in an environment when the release or deployable package have the same target. Leave this value blank to always deploy all project packages when deploying to an environment that contains this server."
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

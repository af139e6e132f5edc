/*
 * Admin-only modal page, gated by Admin_ManageEnvironments, that creates an environment or edits
 * the one named by EnvironmentId. CreateChildControls lists every server as a checkbox. When
 * editing, it fills in the name, ticks the environment's current servers and retitles the page.
 * Save sends the id, the name and an XML list of the ticked server ids to
 * Environments_CreateOrUpdateEnvironment, then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.StoredProcedures.Environments_GetEnvironment;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [CanonicalUrl("/environments/environment/edit")]
    [PageTitle("Create Environment")]
    [ModalPage]
    [SecuredTaskRequired(SecuredTask.Admin_ManageEnvironments)]
    internal sealed class CreateOrUpdateEnvironmentPage : ProGetPageBase, IScopedByEnvironment
    {
        /// <summary>
        /// Null means create a new environment; a value means edit that environment.
        /// </summary>
        [Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        public static string BuildUrl(int? environmentId = null)
        {
            return BuildBaseUrl<CreateOrUpdateEnvironmentPage>(
                Arg("EnvironmentId", environmentId)
            );
        }

        protected override void CreateChildControls()
        {
            var txtName = new ValidatingTextBox
            {
                Required = true,
                MaxLength = 50
            };

            // Each item's value is the server id as a string, so checked items can be matched back
            // to ids.
            var ctlServers = new CheckBoxList();
            ctlServers.Items.AddRange(
                Data.StoredProcs.Servers_GetServers().Execute().Servers
                    .Select(s => new ListItem(s.Server_Name, s.Server_Id.ToString()))
            );

            if (this.EnvironmentId != null)
            {
                Environments_GetEnvironment_Output envOut = Data.StoredProcs.Environments_GetEnvironment(this.EnvironmentId).Execute();
                Data.Tables.Environments e = envOut.Environments.First();

                // Ids of the servers already linked to this environment, used to pre-tick their
                // checkboxes.
                var servers = envOut.EnvironmentServers_Extended.Select(s => s.Server_Id).ToList();

                txtName.Text = e.Environment_Name;

                // Values round-trip from Server_Id.ToString(), so int.Parse restores the id for
                // comparison with the linked list.
                foreach (var li in ctlServers.Items.Cast<ListItem>().Where(i => servers.Contains(int.Parse(i.Value))))
                    li.Selected = true;

                // Overrides the "Create Environment" title from the attribute when editing.
                this.Title = $"Edit {e.Environment_Name} Environment";
            }

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
            };
            btnSave.Click +=
                (s, e) => 
                {
                    // A null EnvironmentId passes straight through, so the same procedure handles
                    // create. Servers are sent as a Servers element with one Server child per
                    // ticked box, e.g. children with Id 2 and Id 5; with none ticked, an empty
                    // Servers element is sent.
                    Data.StoredProcs.Environments_CreateOrUpdateEnvironment
                    (
                    	this.EnvironmentId,
                        txtName.Text,                        
                        new XElement("Servers",
                            from ListItem li in ctlServers.Items
                            where li.Selected
                            select new XElement("Server", new XAttribute("Id", li.Value))
                        ).ToString()
                    ).Execute();

                    this.CloseModalWindow(false);
                };

            // Two form sections, name then servers, followed by the Save and close buttons.
            this.MainContent.Add(                
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription { Heading = "Name", Text = "The name uniquely identifies this environment." },
                    FormFields =
                    {
                        new StyledFormField
                        {
                            LabelText = "Environment Name:",
                            Controls = { txtName }
                        }
                    }
                },
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription { Heading = "Servers", Text = "Check the servers that are part of this environment. A server may belong to multiple environments."},
                    FormFields =
                    {
                        new StyledFormField
                        {
                            Controls = { ctlServers }
                        }
                    }
                },
                new ActionButtonContainer
                (
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

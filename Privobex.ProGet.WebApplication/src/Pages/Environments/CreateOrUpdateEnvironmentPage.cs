/*
 * Creates or edits an environment, made up of a name and the set of servers that belong to it.
 * Every server is listed as a checkbox whose value is its id. When an EnvironmentId is given, the
 * existing name and server memberships are loaded and the matching boxes are pre-checked. Save
 * sends the id, the name and the checked server ids, as one XML string, to a single
 * create-or-update stored procedure and then closes the modal.
 */
using System.Linq;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Environments
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageEnvironments)]
    [ModalPage]
    [PageTitle("Create Environment")]
    [CanonicalUrl("/environments/environment/edit")]
    internal sealed class CreateOrUpdateEnvironmentPage : ProGetPageBase, IScopedByEnvironment
    {
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        public static string BuildUrl(int? environmentId = null)
        {
            return PageBase.BuildBaseUrl<CreateOrUpdateEnvironmentPage>(new System.Collections.Generic.KeyValuePair<string, object>("EnvironmentId", environmentId));
        }

        protected override void CreateChildControls()
        {
            var txtName = new Privobex.Web.Controls.ValidatingTextBox { Required = true, MaxLength = 50 };

            var ctlServers = new System.Web.UI.WebControls.CheckBoxList();
            // Each item's value is Server_Id as a string; the preselection below parses it back
            // with int.Parse, and the save handler writes it into the XML.
            ctlServers.Items.AddRange(Privobex.ProGet.Data.StoredProcs.Servers_GetServers().Execute().Servers.Select(s => new ListItem(s.Server_Name, s.Server_Id.ToString())).ToArray());
        
            if (this.EnvironmentId != null)
            {
                var environment = Privobex.ProGet.Data.StoredProcs.Environments_GetEnvironment(this.EnvironmentId).Execute();
                // First throws when the id matches no environment.
                var data = environment.Environments.First();                
                var servers = environment.EnvironmentServers_Extended.Select(s => s.Server_Id).ToList();

                txtName.Text = data.Environment_Name;

                // This runs after the list is filled, so there are items to match. Ids are
                // compared as ints: an item with value "7" is checked if 7 is in the environment's
                // server list.
                foreach ( var item in from ListItem i in ctlServers.Items where servers.Contains(int.Parse(i.Value)) select i )
                {
                    item.Selected = true;
                }

                this.Title = string.Format("Edit {0} Environment", data.Environment_Name);
            }

            var save = new PostBackButtonLink { InnerText = "Save" };
            save.Click += (s, e) =>
            {
                // With servers 3 and 7 checked, this builds XML like <Servers><Server Id="3"
                // /><Server Id="7" /></Servers>; with none checked it is just <Servers />.
                Privobex.ProGet.Data.StoredProcs.Environments_CreateOrUpdateEnvironment(this.EnvironmentId, txtName.Text, new XElement("Servers", from ListItem i in ctlServers.Items where i.Selected select new XElement("Server", new XAttribute("Id", i.Value))).ToString()).Execute();
                this.CloseModalWindow();
            };

            MainContent.Add(
                new StyledTwoColumnFormFieldSet { 
                    Description = new FormFieldSetDescription { 
                        Heading = "Name",
                        Text = "The name uniquely identifies this environment."
                    },
                    FormFields = {
                        new StyledFormField { 
                            LabelText = "Environment Name:",
                            Controls = {
                                txtName
                            }
                        }
                    }
                },
                new StyledTwoColumnFormFieldSet {
                    Description = new FormFieldSetDescription { 
                        Heading = "Servers",
                        Text = "Check the servers that are part of this environment. A server may belong to multiple environments."
                    },
                    FormFields = {
                        new StyledFormField() { Controls = { ctlServers } }
                    }
                },
                new ActionButtonContainer(save, new CloseModalButtonLink())
            );
        }
    }
}

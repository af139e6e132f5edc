using System;
using System.Web.UI.WebControls;
using Privobex.Icons;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration
{
    [CanonicalUrl("/administration/api-configuration")]
    [SecuredTaskRequired(SecuredTask.Admin_Configure)]
    internal sealed class ApiConfigurationPage : ProGetPageBase
    {
        public const string PageTitle = "API Configuration";
        public const string PageDescription = "Settings used to configure the accessibility and API key for the ProGet API.";

        public override Privobex.Web.ClientResources.ResourceVersion TargetClientScriptVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }

        public static string BuildUrl()
        {
            return ProGetPageBase.BuildBaseUrl<ApiConfigurationPage>();
        }

        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.Administration; }
        }

        public ApiConfigurationPage()
        {
            this.Title = ApiConfigurationPage.PageTitle;
        }

        protected override void CreateChildControls()
        {
            // The API counts as enabled exactly when a non-blank key is stored, so the checkbox
            // state is derived from the key rather than kept separately.
            var chkEnabled = new CheckBox { ID = "chkEnabled", Text = " API is enabled", Checked = !string.IsNullOrWhiteSpace(ProGetConfig.ApiKey) };
            var txtApiKey = new ValidatingTextBox { ID = "txtApiKey", Text = ProGetConfig.ApiKey };
            // A blank key only fails validation while the API is enabled; with the box unchecked
            // any text, including none, passes.
            txtApiKey.ServerValidate += (s, e) =>
            {
                if (!chkEnabled.Checked) return;
                e.IsValid = !string.IsNullOrWhiteSpace(txtApiKey.Text);
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Icon = PrivobexLibIcons.F3Silk.Disk,
            };

            btnSave.Click += (s, e) =>
            {
                // Page validity includes the key check above, so a blank key with the API enabled
                // is never saved.
                if (!this.IsValid) return;

                // Unchecking stores an empty key, which is what turns the API off; the key is
                // trimmed so surrounding spaces never become part of it.
                ProGetConfig.ApiKey = chkEnabled.Checked ? txtApiKey.Text.Trim() : string.Empty;
                this.Response.Redirect(AdministrationOverviewPage.BuildUrl());
            };

            this.MainContent.Add(
                new Privobex.ProGet.WebApplication.Controls.PageHeading { Title = this.Title, Description = ApiConfigurationPage.PageDescription },
                new FormFieldGroup()
                {
                    FormFieldSets = 
                    {
                        new StyledTwoColumnFormFieldSet()
                        {
                            Description = new FormFieldSetDescription()
                            {
                                Heading = "API Key Configuration",
                                Text = "The ProGet API requires an API key if it is enabled."
                            },
                            FormFields = 
                            {
                                new StyledFormField() { Controls = { chkEnabled } },
                                new StyledFormField()
                                {
                                    LabelText = "API Key:",
                                    Controls = { txtApiKey }
                                }
                            }
                        }
                    }
                },

                btnSave,

                new RenderJQueryDocReadyDelegator(w =>
                {
                    // The script writes chkEnabled.ClientID and txtApiKey.ClientID, so both
                    // controls must already belong to the page when it renders.
                    w.Write(@"$('#{0}')", chkEnabled.ClientID);
                    w.Write(@".change(function(){");
                    w.Write(@"if ($(this).is(':checked')) $('#{0}').removeAttr('disabled'); else $('#{0}').attr('disabled', 'disabled');", txtApiKey.ClientID);
                    // Triggering change once on load makes the text box's disabled state match the
                    // checkbox's initial value.
                    w.Write(@"}).change();");                        
                })
            );
        }
    }
}

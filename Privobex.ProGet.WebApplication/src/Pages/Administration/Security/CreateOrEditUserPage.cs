/*
 * Shows a modal form that creates a user or edits an existing one. The mode depends on whether the
 * UserName query argument is empty. In edit mode the page loads the user row through a stored
 * procedure, prefills the form and locks the username box. When Save is clicked and the validators
 * pass, the handler writes username, display name and email, sets the password only if one was
 * typed, and then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.WebApplication.Data.TableDefs;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.WebApplication.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Icons;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/user")]
    internal sealed class CreateOrEditUserPage : ProGetModalPageBase
    {
        public override ResourceVersion TargetClientScriptVersion => Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171;

        public override IEnumerable<Type> GetArgumentTypes()
        {
            // UserName is the only argument this page declares, and the UserName property reads
            // its value.
            return new[] { typeof(ARGS.UserName) };
        }

        public static string BuildUrl(string userName)
        {
            // A null or empty name gives the bare URL with no query string, so the page opens in
            // create mode.
            if (string.IsNullOrEmpty(userName))
                return BuildBaseUrl<CreateOrEditUserPage>();

            return BuildBaseUrl<CreateOrEditUserPage>(
                "userName", userName
            );
        }

        public string UserName => this.Arguments.GetArgument<ARGS.UserName>().Value;
        /// <summary>
        /// Edit mode is derived only from the argument. For example, a URL carrying userName=jdoe
        /// gives IsEdit true and the title "Edit jdoe", while no argument gives "Create New User".
        /// </summary>
        public bool IsEdit => !string.IsNullOrEmpty(this.UserName);

        protected override void CreateChildControls()
        {
            this.Title = this.IsEdit ? ("Edit " + this.UserName) : "Create New User";

            var txtUserName = new ValidatingTextBox { Required = true };
            var txtDisplayName = new ValidatingTextBox { Required = true };
            var txtEmailAddress = new ValidatingTextBox { Required = true };
            // A password is required only when creating a user. When editing, a blank box is
            // allowed and means the password stays as it is.
            var txtPassword = new PasswordTextBox { Required = !this.IsEdit };

            if (this.IsEdit)
            {
                // The first row of the result fills the form fields below.
                Users.Row user = 
                    StoredProcs.Users_GetUser(this.UserName)
                    .ExecuteDataTable().AsStrongTyped<Users.Row>().FirstOrDefault();

                // The username is locked in edit mode because both save calls identify the user by
                // this text.
                txtUserName.Enabled = false;
                txtUserName.Text = user.User_Name;
                txtDisplayName.Text = user.Display_Name;
                txtEmailAddress.Text = user.Email_Address;
            }

            var btnSubmit = new PostBackButtonLink
            {
                Icon = PrivobexLibIcons.F3Silk.Disk,
                InnerText = "Save User"
            };
            // The handler is a lambda so it can read the text boxes created above.
            btnSubmit.Click += (s, e) =>
            {
                // IsValid reflects the Required settings. If validation fails, nothing is written
                // and the modal stays open.
                if (this.IsValid)
                {
                    // This call runs before the password call, which identifies the user by the
                    // same username.
                    StoredProcs.Users_CreateOrUpdateUser(txtUserName.Text, txtDisplayName.Text, txtEmailAddress.Text, null).ExecuteNonQuery();
                    // An empty password skips the update and keeps the current one. In create mode
                    // the Required flag already prevents an empty password.
                    if (!string.IsNullOrEmpty(txtPassword.Text))
                        StoredProcs.Users_SetPassword(txtUserName.Text, txtPassword.Text).ExecuteNonQuery();

                    this.CloseModalWindow();
                }
            };

            // The layout has two field sets, login and user information, followed by the save and
            // close buttons.
            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Login Information",
                                Text = "Specify the credentials used to login to BuildMaster. When editing a user, you may leave this field blank to leave it unchanged."
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Username:",
                                    Controls = {txtUserName}
                                },
                                new StyledFormField
                                {
                                    LabelText = "Password:",
                                    Controls = {txtPassword}
                                }
                            }
                        },
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "User Information"
                            },
                            FormFields =
                            {
                                new StyledFormField
                                {
                                    LabelText = "Display Name:",
                                    Controls = {txtDisplayName}
                                },
                                new StyledFormField
                                {
                                    LabelText = "Email Address:",
                                    Controls = {txtEmailAddress}
                                }
                            }
                        }
                    }
                },
                btnSubmit,
                new CloseModalButtonLink()
            );
        }
    }
}

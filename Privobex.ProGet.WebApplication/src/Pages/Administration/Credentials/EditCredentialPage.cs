/*
 * Creates or edits a secure credential in a modal. With a CredentialId, the page loads the row,
 * deserializes its XML into a SecureCredentials instance and binds it to an editor from
 * CredentialsEditor. Without one, the credential type comes from the Type argument or defaults to
 * UsernamePasswordCredentials. Save writes the editor values into the instance or a new one,
 * serializes it back to XML and calls create-or-update with the optional id. It then redirects to
 * ReturnUrl if IsLocalUrl accepts it, or closes the modal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
[PageTitle("Create Credential")]
[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[CanonicalUrl("/administration/credentials/edit")]
internal sealed class EditCredentialPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// A null CredentialId means a new credential is being created.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CredentialId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool SimplifiedView { get; set; }

    public static string BuildUrl(int? credentialId = null, Type? type = null, string? returnUrl = null) => HttpArgumentProvider.BuildUrl<EditCredentialPage>(
        Arg(nameof(CredentialId), credentialId),
        Arg(nameof(Type), type),
        Arg(nameof(ReturnUrl), returnUrl)
    );
    public static string BuildUrl(int credentialId) => HttpArgumentProvider.BuildUrl<EditCredentialPage>(Arg(nameof(CredentialId), credentialId));
    public static string BuildUrl(Type type, string returnUrl) => HttpArgumentProvider.BuildUrl<EditCredentialPage>(Arg(nameof(Type), type), Arg(nameof(ReturnUrl), returnUrl));

    protected override void CreateChildControls()
    {
        Tables.Credentials? existingCredential = null;

        // The pattern match binds credentialId only when the optional id was supplied.
        if (this.CredentialId is int credentialId)
        {
            existingCredential = DB.Credentials_GetCredential(credentialId);
            if (existingCredential == null)
            {
                // this will get called in a postback; if we're editing, and it's deleted, just close.
                this.CloseModalWindow(refreshParent: true);
                return;
            }
            else
            {
                this.Title = "Edit " + existingCredential.Credential_Name + " Secure Credential";
            }
        }

        // Without ManageCredentials the modal closes before any credential data is deserialized.
        if (!UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageCredentials))
        {
            this.CloseModalWindow(refreshParent: true);
            return;
        }

        // Deserialization is asked to throw on unknown elements rather than ignore them.
        var instance = existingCredential == null ? null : Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(existingCredential.Configuration_Xml, throwIfUnknownElement: true);
        // The type is chosen in this order: the stored instance's runtime type, then the Type
        // argument, then UsernamePasswordCredentials. When editing, a Type argument in the URL
        // therefore has no effect.
        var type = instance?.GetType() ?? this.Type ?? typeof(UsernamePasswordCredentials);
        if (type == null)
        {
            //fallback if the type is unresolved or invalid
            this.CloseModalWindow(refreshParent: true);
            return;
        }

        // A type with a DisplayNameAttribute shows that name. Otherwise the class name is shown.
        var displayType = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;

        // Legacy credentials hide the save button and show a warning, so they can be viewed but
        // not saved.
        var isLegacyDomainUsername = type == typeof(LegacyUsernameCredential);
        // This permission decides whether the "Show Secret Fields..." button appears.
        var canEditCredentials = UserContext.Current.CanPerformTask(ProGetSecuredTask.EditCredentialSecrets);
        var canCreateCredentials = UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageCredentials);

        // Spaces are stripped from the placeholder, so a display name "Api Key" gives "e.g.
        // MyApiKey".
        var txtName = new AhTextInput
        {
            Placeholder = $"e.g. My{displayType.Replace(" ", "")}",
            Required = true,
            Value = existingCredential?.Credential_Name,
            ServerValidate = Validate
        };

        var chkAllowFunctionAccess = new AhCheckboxInput
        {
            Checked = existingCredential?.AllowFunctionAccess_Indicator == true,
            LabelText = "Allow encrypted properties to be accessed in plans using the $CredentialProperty() function",
        };

        // The editor is bound only when editing, so a new credential starts with empty editor
        // fields.
        var editor = CredentialsEditor.GetEditor(type);
        if (instance != null)
            editor.BindToInstance(instance);

        var linkSave = new PostBackButtonLink("Save Credential", () =>
        {
            // When editing, the deserialized instance is reused, so properties the editor does not
            // write keep their stored values. A new instance comes from Activator.CreateInstance,
            // which needs a public parameterless constructor on the type.
            var newInstance = instance ?? (SecureCredentials)Activator.CreateInstance(type);
            editor.WriteToInstance(newInstance);
            // A null credentialId creates a row, and an id updates that row.
            var newOrUpdatedCredentialId = DB.Credentials_CreateOrUpdateCredential(
                txtName.Value,
                configurationTypeName: null,
                Persistence.SerializeToPersistedObjectXml(newInstance),
                serviceType: null,
                credentialId: this.CredentialId
            );

            // A redirect happens only for a ReturnUrl that IsLocalUrl accepts. Any other value
            // falls through to closing the modal.
            if (this.ReturnUrl != null && IsLocalUrl(this.ReturnUrl))
            {
                this.Context.Response.Redirect(this.ReturnUrl);
                return;
            }

            this.CloseModalWindow(refreshParent: true);
        })
        {
            Visible = !isLegacyDomainUsername
        };


        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, "Legacy Domain Username & Password credentials cannot be updated.  You will need to create new credentials and update your Active Directory User Directory.")
            {
                Visible = isLegacyDomainUsername
            },
            new SlimFormField("Credential type:", displayType),
            new SlimFormField("Credential name:", txtName),
            editor.EditorControl,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(ViewSecureCredentialsPage.BuildUrl(this.CredentialId ?? 0), "Show Secret Fields...")
                )
                {
                    // The button shows only when editing and the user may see secrets. The "?? 0"
                    // only keeps BuildUrl callable when there is no id.
                    Visible = this.CredentialId.HasValue && canEditCredentials,
                }, 
                linkSave,
                new CloseModalButtonLink()
            )
        );
    }

    private static bool IsLocalUrl(string url)
    {
        if (url.Length == 0 || url[0] != '/')
            return false;
        if (url.Length == 1)
            return true;
        return url[1] != '/' && url[1] != '\\' && !url.Any(char.IsControl);
    }

    /// <summary>
    /// The base rules run first. Then every character must be a letter, a digit, a space, '.', '_'
    /// or '-'. "My Cred_1.a-b" passes and "My@Cred" fails. char.IsLetterOrDigit also admits
    /// non-ASCII letters such as 'é'.
    /// </summary>
    private static ValidationResults Validate(string value)
    {
        const string nameType = "Credential";
        var baseValidation = BaseValidate(nameType, value);

        if (!baseValidation.IsValid)
            return baseValidation;

        if (!value.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '_' || c == '-'))
        {
            return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, spaces, periods, underscores, or dashes.");
        }

        return new ValidationResults(true);
    }

    /// <summary>
    /// The checks run in a fixed order: empty, first character a letter, no surrounding whitespace,
    /// then at most 50 UTF-16 characters. A leading space already fails the letter check, so the
    /// whitespace message shows for cases like "Abc ". "1abc" fails on its first character.
    /// </summary>
    private static ValidationResults BaseValidate(string nameType, string value)
    {
        if (value.Length == 0)
        {
            return new ValidationResults(false, nameType + " names must be at least 1 character in length.");
        }
        if (!char.IsLetter(value[0]))
        {
            return new ValidationResults(false, nameType + " names must start with a letter.");
        }
        if (value.Trim() != value)
        {
            return new ValidationResults(false, nameType + " names must not contain leading or trailing spaces.");
        }
        if (value.Length > 50)
        {
            return new ValidationResults(false, nameType + " names must be 50 characters or fewer in length.");
        }

        return new ValidationResults(true);
    }

    void IPrivilegesValidator.ValidatePrivileges() { }
}

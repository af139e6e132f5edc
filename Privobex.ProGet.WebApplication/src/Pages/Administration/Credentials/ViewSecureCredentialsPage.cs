/*
 * Shows a stored credential's properties as plain text, including secret ones. It requires the
 * EditCredentialSecrets task as well as ManageCredentials, then deserializes the credential XML.
 * It lists the name, the type's display name and every persistent property converted to a string,
 * with a link to the edit page.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.Extensibility.Credentials;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[PageTitle("View Secure Credential")]
[ModalPage]
[CanonicalUrl("/secure-credentials/view")]
[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
internal sealed class ViewSecureCredentialsPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int CredentialId { get; set; }

    public static string BuildUrl(int credentialId) => HttpArgumentProvider.BuildUrl<ViewSecureCredentialsPage>(Arg(nameof(CredentialId), credentialId));

    protected override void CreateChildControls()
    {
        var credential = DB.Credentials_GetCredential(this.CredentialId);
        // The row is fetched first, but the permission check runs before it is used. Either
        // failure closes the modal with a parent refresh.
        if (!UserContext.Current.CanPerformTask(ProGetSecuredTask.EditCredentialSecrets))
        {
            this.CloseModalWindow(refreshParent: true);
            return;
        }

        if (credential == null)
        {
            this.CloseModalWindow(refreshParent: true);
            return;
        }

        // As on the edit page, unknown XML elements make deserialization throw.
        var instance = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(credential.Configuration_Xml, throwIfUnknownElement: true);
        var fields = new List<(string, string)>() {
            ("Credential name", credential.Credential_Name),
            ("Credential type", instance.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName)
        };

        foreach (var prop in Persistence.GetPersistentProperties(instance.GetType(), false))
        {
            var value = prop.GetValue(instance);
            // Null shows as empty text. SecureString values go through AH.Unprotect, byte arrays
            // are turned into text with PrivobexLib.UTF8Encoding, and anything else uses ToString.
            string displayValue = value switch
            {
                null => string.Empty,
                SecureString str => AH.Unprotect(str),
                byte[] bytes => PrivobexLib.UTF8Encoding.GetString(bytes),
                _ => value.ToString()
            };

            // The label is the property's DisplayName if it has one, otherwise its code name.
            var propName = prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name;
            fields.Add((propName, displayValue));
        }

        // Each (label, value) pair becomes one table row, with ":" appended to the label.
        this.MainContent.Add(
            new StyledTable(
                from fld in fields
                select new StyledTableRow(
                    new SlimFormField(fld.Item1 + ":", fld.Item2)
                )
            ),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditCredentialPage.BuildUrl(this.CredentialId), "Edit Credential")
                ),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges() { }
}

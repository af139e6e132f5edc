/*
 * Modal page that edits the SMTP settings in ProGetConfig.Smtp, which are loaded into the inputs
 * when the controls are built. Send Test Email builds an SmtpClient and MailMessage from the
 * current form values, not the saved ones, so settings can be tried before saving; any exception
 * is shown in a hidden error box. Save Changes writes the fields back, invalidates the
 * configuration cache and closes the modal. Both actions return early when page validation fails.
 */
using System.Net;
using System.Net.Mail;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("SMTP Configuration")]
[CanonicalUrl("/administration/smtp")]
[SecuredTaskRequired(ProGetSecuredTask.ManageInstance)]
internal sealed class SmtpConfigurationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<SmtpConfigurationPage>();

    protected override void CreateChildControls()
    {
        // Hidden until a test send fails; each test click hides it again before trying.
        var ctlError = new InfoBox
        {
            BoxType = InfoBoxType.Error,
            Visible = false,
        };

        var txtEmailFromAddress = new AhTextInput
        {
            Required = true,
            Value = ProGetConfig.Smtp.FromAddress,
        };
        var txtServerName = new AhTextInput
        {
            Required = true,
            Value = ProGetConfig.Smtp.Host,
        };
        // Only integers pass validation; when AH.ParseInt gives null, as for an empty field, both
        // sending and saving fall back to port 25.
        var txtServerPort = new AhTextInput
        {
            Width = 75,
            Type = ValidationType.Integer,
            Value = ProGetConfig.Smtp.Port.ToString()
        };
        var chkEnableSSL = new AhCheckboxInput
        {
            Checked = ProGetConfig.Smtp.SslEnabled,
            LabelText = "Use SSL/TLS",
        };
        var txtEmailUser = new AhTextInput
        {
            Value = ProGetConfig.Smtp.UserName,
        };
        // PasswordValue is used both for the test credentials and for the saved password.
        var txtEmailPassword = new AhPasswordInput
        {
            PasswordValue = ProGetConfig.Smtp.Password,
        };
        // The test recipient is never saved and is checked in the click handler instead of being
        // marked Required, so a blank value does not make IsValid fail and block Save Changes.
        var txtToEmail = new AhTextInput();

        var lbSendTestAddress = new PostBackButtonLink
        {
            InnerText = "Send Test Email",
            Click = () =>
            {
                if (!this.IsValid)
                {
                    return;
                }

                ctlError.Visible = false;
                try
                {
                    // Throwing here sends the blank-recipient case through the same catch block,
                    // so the message shows in the error box.
                    if (string.IsNullOrWhiteSpace(txtToEmail.Value))
                    {
                        throw new InvalidOperationException("Test email address cannot be blank. Please enter an email address to send the test email to.");
                    }

                    using SmtpClient smtpClient = new SmtpClient(txtServerName.Value, AH.ParseInt(txtServerPort.Value) ?? 25)
                    {
                        EnableSsl = chkEnableSSL.Checked,
                        Credentials = !string.IsNullOrEmpty(txtEmailUser.Value) ? new NetworkCredential(txtEmailUser.Value, txtEmailPassword.PasswordValue) : null
                    };
                    // The client above sends credentials only when a user name is entered; with no
                    // user name, Credentials is null and the password is ignored.
                    using var mailMessage = new MailMessage()
                    {
                        From = new MailAddress(txtEmailFromAddress.Value),
                        Subject = "ProGet Test Email",
                        Body = "ProGet Test Email sent " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss"),
                    };
                    // A malformed From or To address makes MailAddress throw a FormatException,
                    // which the catch below shows to the user.
                    mailMessage.To.Add(new MailAddress(txtToEmail.Value));
                    smtpClient.Send(mailMessage);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    // Only the exception message is shown, with the fixed "Error sending email:"
                    // prefix.
                    ctlError.Controls.Add(new LiteralHtml("Error sending email: " + ex.Message, true));
                }
            }
        }
        .AddCssClasses("button", "solid", "blue");

        var btnSaveChanges = new PostBackButtonLink
        {
            InnerText = "Save Changes",
            Click = () =>
            {
                if (!this.IsValid)
                {
                    return;
                }

                // Values are saved as entered; no test send is needed before saving.
                ProGetConfig.Smtp.Host = txtServerName.Value;
                ProGetConfig.Smtp.FromAddress = txtEmailFromAddress.Value;
                // Uses the same fallback to port 25 as the test send, so what is saved matches
                // what was tested.
                ProGetConfig.Smtp.Port = AH.ParseInt(txtServerPort.Value) ?? 25;
                ProGetConfig.Smtp.UserName = txtEmailUser.Value;
                ProGetConfig.Smtp.Password = txtEmailPassword.PasswordValue;
                ProGetConfig.Smtp.SslEnabled = chkEnableSSL.Checked;
                // Called after all six writes so that later reads of ProGetConfig see the new SMTP
                // values.
                ProGetConfig.InvalidateCache();

                this.CloseModalWindow(false);
            }
        }
        .AddCssClasses("button", "solid", "blue");

        // Shown in order: error box, the settings fields, the test address field with its send
        // button in the same div, then Save and Close.
        this.MainContent.Add(
            ctlError,
            new SlimFormField(
                "From address:",
                txtEmailFromAddress
            ),
            new SlimFormField(
                "Host:",
                txtServerName
            ),
            new SlimFormField(
                "Port:",
                [txtServerPort, chkEnableSSL]
            )
            {
                HelpText = "The default SMTP ports are 25 for unsecured connections and 587 for SSL/TLS connections"
            },
            new SlimFormField(
                "SMTP user name:",
                txtEmailUser
            ),
            new SlimFormField(
                "SMTP password:",
                txtEmailPassword
            ),
            new SlimFormField(
                "Test email address:",
                new Div(txtToEmail, new ActionButtonContainer(lbSendTestAddress))
                
            ),
            new ActionButtonContainer(
                btnSaveChanges,
                new CloseModalButtonLink()
            )

        );

    }

}

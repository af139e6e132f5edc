/*
 * Shows a modal form for the SMTP settings, prefilled from ProGetConfig.Smtp, with two postback
 * buttons. Send Test Email builds a client and a message from the values currently in the form,
 * not from the saved settings. It reports any exception in a warning box that starts hidden. Save
 * Changes writes the form values back to ProGetConfig.Smtp, invalidates the configuration cache
 * and closes the modal.
 */
using System;
using System.Net.Mail;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("SMTP Configuration")]
[CanonicalUrl("/administration/smtp")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
internal sealed class SmtpConfigurationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SmtpConfigurationPage>();

    protected override void CreateChildControls()
    {
        var ctlError = new InfoBox { BoxType = InfoBoxType.Warning, Visible = false };

        var txtEmailFromAddress = new AhTextInput { Required = true, Value = ProGetConfig.Smtp.FromAddress };
        var txtServerName = new AhTextInput { Required = true, Value = ProGetConfig.Smtp.Host };
        // The port field is validated as an integer, but it is not required, so it may be left
        // blank.
        var txtServerPort = new AhTextInput { Width = 75, Type = ValidationType.Integer, Value = ProGetConfig.Smtp.Port.ToString()};
        var chkEnableSSL = new AhCheckboxInput
        {
            Checked = ProGetConfig.Smtp.SslEnabled,
            LabelText = "Use SSL/TLS"
        };
        var txtEmailUser = new AhTextInput { Value = ProGetConfig.Smtp.UserName };
        // The stored password is preloaded so that saving without retyping it keeps the same
        // value.
        var txtEmailPassword = new AhPasswordInput { PasswordValue = ProGetConfig.Smtp.Password };
        var txtToEmail = new AhTextInput();
        var btnTestEmail = new PostBackButtonLink{InnerText="Send Test Email"};
        btnTestEmail.Classes.Add("button");
        btnTestEmail.Classes.Add("solid");
        btnTestEmail.Classes.Add("blue");
        btnTestEmail.Click = () => {
            // Both handlers stop when page validation fails. This checks the required From address
            // and host, and the integer port, before anything is sent or stored.
            if (!this.IsValid)
                return;

            ctlError.Visible = false;

            try
            {
                // A blank recipient is thrown as an exception so that it reaches the same catch
                // block and shows in the warning box.
                if (string.IsNullOrWhiteSpace(txtToEmail.Value))
                    throw new InvalidOperationException("Test email address cannot be blank. Please enter an email address to send the test email to.");

                // A blank or non-integer port falls back to 25. Credentials are set only when a
                // user name is entered, so without a user name the password is not used.
                using (var smtp = new SmtpClient(txtServerName.Value, AH.ParseInt(txtServerPort.Value) ?? 25)
                {
                    EnableSsl = chkEnableSSL.Checked,
                    Credentials = !string.IsNullOrEmpty(txtEmailUser.Value) ? new System.Net.NetworkCredential(txtEmailUser.Value, txtEmailPassword.PasswordValue) : null
                })
                using (var mail = new MailMessage
                {
                    From = new MailAddress(txtEmailFromAddress.Value),
                    Subject = "ProGet Test Email",
                    Body = "ProGet Test Email sent " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss"),
                    To = { new MailAddress(txtToEmail.Value) }
                })
                {
                    // The using blocks dispose the client and the message whether or not Send
                    // throws. Any exception here, including a malformed address rejected by
                    // MailAddress, lands in the catch block.
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                ctlError.Visible = true;
                // The warning box is made visible and shows the exception message after a fixed
                // prefix.
                ctlError.Controls.Add(new LiteralHtml("Error sending email: " + ex.Message, true));
            }
        };

        var btnSave = new PostBackButtonLink{InnerText="Save Changes"};
        btnSave.Classes.Add("button");
        btnSave.Classes.Add("solid");
        btnSave.Classes.Add("blue");
        btnSave.Click = () => {
            if (!this.IsValid)
                return;

            // The port uses the same fallback to 25 as the test. InvalidateCache runs only after
            // all six values are set, and the modal closes last.
            ProGetConfig.Smtp.Host = txtServerName.Value;
            ProGetConfig.Smtp.FromAddress = txtEmailFromAddress.Value;
            ProGetConfig.Smtp.Port = AH.ParseInt(txtServerPort.Value) ?? 25;
            ProGetConfig.Smtp.UserName = txtEmailUser.Value;
            ProGetConfig.Smtp.Password = txtEmailPassword.PasswordValue;
            ProGetConfig.Smtp.SslEnabled = chkEnableSSL.Checked;
            ProGetConfig.InvalidateCache();
            this.CloseModalWindow();
        };

        // The test button sits inside the test address field, so the recipient input and its
        // action appear together.
        AhControls.Add(this.MainContent,
            ctlError,
            new SlimFormField("From address:", txtEmailFromAddress),
            new SlimFormField("Host:", txtServerName),
            new SlimFormField("Port:", txtServerPort, chkEnableSSL) { HelpText = "The default SMTP ports are 25 for unsecured connections and 587 for SSL/TLS connections" },
            new SlimFormField("SMTP user name:", txtEmailUser),
            new SlimFormField("SMTP password:", txtEmailPassword),
            new SlimFormField("Test email address:", new Div(txtToEmail, new ActionButtonContainer(btnTestEmail))),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}

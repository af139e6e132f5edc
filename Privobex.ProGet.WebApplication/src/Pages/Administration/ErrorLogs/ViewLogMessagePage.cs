/*
 * Shows one log message, chosen by the id in the query string, in a modal with a button that
 * copies its text to the clipboard. BuildUrl produces the link carrying that id.
 * CreateChildControls loads the row and either reports that it is gone or renders the text,
 * details and a footer into a preformatted block. The copy button runs a script registered in the
 * page head instead of posting back.
 */
using System.ServiceProcess;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Data;
using Privobex.ProGet.Diagnostics;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Data;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(ProGetSecuredTask.ProgetAdmin)]
    [PageTitle("View Message")]
    [ModalPage]
    [Privobex.Licensing.LicenseNotRequired]
    internal sealed class ViewLogMessagePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int MessageId { get; set; }

        public static string BuildUrl(int messageId) => HttpArgumentProvider.BuildUrl<ViewLogMessagePage>(Arg("MessageId", messageId));

        protected override void CreateChildControls()
        {
            var message = DB.LogMessages_GetMessage(this.MessageId);
            // A missing row, such as one already deleted, ends rendering early with just an error
            // and a close button, so no script or copy button is added.
            if (message == null)
            {
                this.MainContent.Add(
                    InfoBox.Error($"Message #{this.MessageId} no longer exists; it may have already been deleted."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                return;
            }

            // The script wraps the text of the first pre element on the page in triple backticks
            // and copies it through a temporary, invisible fixed-position textarea that is
            // selected and then removed.
            this.HeadContent.Add(
                new JavascriptBlock(
@"function copyToClipboard() {
    var text = ""```\n"" + document.getElementsByTagName('pre')[0].innerText + ""\n```"";

    var textarea = document.createElement('textarea');
    textarea.value = text;

    textarea.style.position = 'fixed';  // Prevent scroll jump
      textarea.style.opacity = '0';
    document.body.appendChild(textarea);
    textarea.select();

    document.execCommand('copy');
    document.body.removeChild(textarea);

    alert('Message copied to Clipboard');
}"
                )
            );

            // Details_Bytes is decoded as UTF-8, and a null value interpolates as empty, leaving
            // only blank lines. The footer reads like ::Category Level on date::, with the level
            // shown through its MessageLevel enum form.
            this.MainContent.Add(
                new Pre(message.Message_Text + "\n\n", $"{(message.Details_Bytes == null ? null : PrivobexLib.UTF8Encoding.GetString(message.Details_Bytes))}\n\n" + $"::{message.Category_Name} {(MessageLevel)message.Message_Level} on {WUtil.FormatUtcDateTime(message.Logged_Date, DateTimeFormat.Full)}::")
                {
                    Style = "width:95%; padding:10px; border:solid 1px #ccc;font-size:12px;white-space:pre-wrap"
                },
                new ActionButtonContainer(
                    new ButtonLink("#", "Copy to Clipboard")
                    {
                        Attributes = {
                            ["onclick"] = "copyToClipboard(); return false;"
                        },
                        Hollow = true,
                        Color = ButtonColor.Red
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows one log message in a modal, looked up by the required MessageId from the query string.
 * When no message is found it shows an error and a close button and stops. Otherwise it lists the
 * date, level, category, message text and details as form fields, using GetInfoBlock to style the
 * level.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static System.Web.HttpUtility;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [LicenseNotRequired]
    [CanonicalUrl("/administration/error-log/entry")]
    [ModalPage(Width = 775, MinimumHeight = 400)]
    [PageTitle("View Error Message")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageLogs)]
    internal sealed class ViewErrorLogEntryPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int MessageId { get; set; }

        public static string BuildUrl(int messageId)
        {
            return HttpArgumentProvider.BuildUrl<ViewErrorLogEntryPage>(Arg("MessageId", messageId));
        }

        protected override void CreateChildControls()
        {
            var eventEntry = DB.LogMessages_GetMessage(this.MessageId);
            if (eventEntry == null)
            {
                this.MainContent.Add
                (
                    new InfoBlock("The log message could not be found.") { BlockType = InfoBlockType.Error, Solid = false },
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            ISimpleControl detailsHtml;
            // Details are stored as bytes and decoded as UTF-8. The text is split at each \n or
            // \r\n, every line is HTML-encoded, and the lines are joined with <br/>. So "a<b\r\nc"
            // renders as "a&lt;b<br/>c", and stored markup is shown as text rather than HTML.
            if (eventEntry.Details_Bytes != null)
            {
                string detailsString = PrivobexLib.UTF8Encoding.GetString(eventEntry.Details_Bytes);
                detailsHtml = new LiteralHtml(string.Join("<br/>", Regex.Split(detailsString, @"\r?\n").Select(HtmlEncode)), false);
            }
            else
            {
                detailsHtml = new I("none");
            }

            // A missing category shows as "N/A", and the stored integer level is cast to
            // MessageLevel before GetInfoBlock styles it.
            this.MainContent.Add
            (
                new SlimFormField((LiteralHtml)"Logged:", WUtil.FormatUtcDateTime(eventEntry.Logged_Date, DateTimeFormat.Full)),
                new SlimFormField((LiteralHtml)"Level:", GetInfoBlock((MessageLevel)eventEntry.Message_Level)),
                new SlimFormField((LiteralHtml)"Category:", eventEntry.Category_Name ?? "N/A"),
                new SlimFormField((LiteralHtml)"Message:", eventEntry.Message_Text),
                new SlimFormField((LiteralHtml)"Details:", detailsHtml),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Each of the four named levels gets a matching label and style; any other value falls
        /// through to "Unknown" with the Status style instead of failing.
        /// </summary>
        private static InfoBlock GetInfoBlock(MessageLevel level)
        {
            return level switch 
            {
                MessageLevel.Debug => new InfoBlock("Debug") { BlockType = InfoBlockType.None, Solid = false },
                MessageLevel.Information => new InfoBlock("Information") { BlockType = InfoBlockType.Information, Solid = false },
                MessageLevel.Warning => new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false },
                MessageLevel.Error => new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = false },
                _ => new InfoBlock("Unknown") { BlockType = InfoBlockType.Status, Solid = false }
            };
        }
    }
}

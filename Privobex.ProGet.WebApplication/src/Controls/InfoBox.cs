/*
 * Wraps its child controls in a div whose CSS class comes from the box type, and can add a script
 * that opens the div as a modal dialog. Nothing is written when there are no children or the
 * control is hidden.
 */
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class InfoBox : Control
    {
        public enum InfoBoxTypes
        {
            None,
            Warning,
            Error,
            Success,
            Info
        }
        public InfoBox()
        {
            this.BoxType = InfoBoxTypes.None;
            this.DisplayAsModal = false;
        }
        /// <summary>
        /// Calling with no controls passes an empty array, so only an explicit null throws.
        /// </summary>
        public InfoBox(InfoBoxTypes boxType, params Control[] controls)
            : this()
        {
            if (controls == null)
                throw new System.ArgumentNullException("controls");

            this.BoxType = boxType;
            this.Controls.AddRange(controls);
        }

        public InfoBoxTypes BoxType { get; set; }
        public bool DisplayAsModal { get; set; }
        public string ModalTitle { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (this.Controls.Count == 0 || !this.Visible)
                return;

            // Lowercasing the type gives, for example, "info-box warning".
            writer.WriteLine("<div class=\"info-box {0}\" id=\"{1}\">", this.BoxType.ToString().ToLower(), this.ClientID);
            this.RenderChildren(writer);
            writer.WriteLine("</div>");

            if (this.DisplayAsModal)
            {
                writer.WriteLine("<script type=\"text/javascript\">");
                // Doubled braces produce literal braces under string.Format, and encoding the
                // title keeps its quotes inside the single-quoted literal.
                writer.WriteLine("   $('#{0}').dialog({{modal: true, title: '{1}' }});", this.ClientID, HttpUtility.JavaScriptStringEncode(this.ModalTitle));
                writer.WriteLine("</script>");
            }
        }
    }
}

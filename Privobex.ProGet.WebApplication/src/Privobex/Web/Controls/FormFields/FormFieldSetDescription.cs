/*
 * Holds a field set's heading and description markup. Text is a view over Html that HTML-encodes
 * on set and decodes on get. The control refuses child controls, so only these properties carry
 * content.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.FormFields
{
    public class FormFieldSetDescription : Control, ITextControl
    {
        public FormFieldSetDescription()
        {
        }

        public string Heading { get; set; }

        protected override ControlCollection CreateControlCollection()
        {
            return new EmptyControlCollection(this);
        }

        public string Text
        {
            get
            {
                return HttpUtility.HtmlDecode(this.Html);
            }
            set
            {
                this.Html = HttpUtility.HtmlEncode(value);
            }
        }

        public string Html { get; set; }
    }
}

/*
 * A Div whose every constructor sets the CSS class to action-button-container, so callers get the
 * same styled wrapper whether they pass no content, one object or several.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class ActionButtonContainer : Div
    {
        public ActionButtonContainer()
        {
            this.Class = "action-button-container";
        }
        public ActionButtonContainer(object content)
            : base(content)
        {
            this.Class = "action-button-container";
        }
        public ActionButtonContainer(params object[] content)
            : base(content)
        {
            this.Class = "action-button-container";
        }
    }
}

/*
 * Wraps content in a Div whose CSS class is always action-button-container, whichever constructor
 * builds it.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public sealed class SHIM_ActionButtonContainer : Div
    {
        public SHIM_ActionButtonContainer()
        {
            // Each overload sets the class itself because none chains to another, so a new
            // constructor must set it too.
            this.Class = "action-button-container";
        }
        public SHIM_ActionButtonContainer(object content)
            : base(content)
        {
            this.Class = "action-button-container";
        }
        public SHIM_ActionButtonContainer(params object[] content)
            : base(content)
        {
            this.Class = "action-button-container";
        }
    }

}

/*
 * Renders a text-free action link styled by the "icon" and "redo" classes; the one-argument
 * constructor passes an empty confirmation message to the two-argument one.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class SmallRedoActionButton : ActionHyperLink
    {
        public SmallRedoActionButton(ActionHandlerDirective actionHandler)
            : this(actionHandler, string.Empty)
        {
        }

        public SmallRedoActionButton(ActionHandlerDirective actionHandler, string confirmationMessage)
            : base(actionHandler, string.Empty)
        {
            this.ConfirmationMessage = confirmationMessage;
            AddClasses();
        }

        private void AddClasses()
        {
            Classes.Add("icon");
            Classes.Add("redo");
        }
    }
}

/*
 * Renders a text-free action link styled by the "icon" and "delete" classes, with an optional
 * confirmation message that the one-argument constructor leaves unset.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class SmallDeleteActionButton : ActionHyperLink
    {
        public SmallDeleteActionButton(ActionHandlerDirective actionHandler)
            : base(actionHandler, "")
        {
            AddClasses();
        }

        public SmallDeleteActionButton(ActionHandlerDirective actionHandler, string confirmationMessage)
            : base(actionHandler, "")
        {
            this.ConfirmationMessage = confirmationMessage;
            AddClasses();
        }

        private void AddClasses()
        {
            Classes.Add("icon");
            Classes.Add("delete");
        }
    }
}

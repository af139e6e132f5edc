/*
 * A Div that, whichever constructor builds it, carries the "white-box" and "padded-box" classes,
 * and passes any given content to the base Div.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class WhiteBox : Div
    {
        public WhiteBox()
        {
            this.AddClasses();
        }

        public WhiteBox(object content) : base(content)
        {
            this.AddClasses();
        }

        public WhiteBox(params object[] content) : base(content)
        {
            this.AddClasses();
        }
        private void AddClasses()
        {
            this.Classes.Add("white-box");
            this.Classes.Add("padded-box");
        }
    }
}

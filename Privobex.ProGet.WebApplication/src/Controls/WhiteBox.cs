/*
 * A Div that adds the "white-box" and "padded-box" classes in every constructor. Any content given
 * is passed straight through to Div.
 */
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class WhiteBox : Div
    {
        public WhiteBox()
        {
            AddClasses();
        }

        public WhiteBox(object? content) : base(content)
        {
            AddClasses();
        }

        public WhiteBox(params object?[] content) : base(content)
        {
            AddClasses();
        }

        private void AddClasses()
        {
            this.Classes.Add("white-box");
            this.Classes.Add("padded-box");
        }
    }
}

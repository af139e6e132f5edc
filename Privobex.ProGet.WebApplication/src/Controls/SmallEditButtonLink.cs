/*
 * A plain hyperlink styled with the icon and edit classes, with no modal behaviour.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class SmallEditButtonLink : A
    {
        public SmallEditButtonLink()
        {
            this.Classes.Add("icon");
            this.Classes.Add("edit");
        }
    }
}

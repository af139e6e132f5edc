/*
 * A modal hyperlink styled with the icon and edit classes to show an edit icon.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class SmallEditButton : ModalHyperLink
    {
        public SmallEditButton()
        {
            this.Classes.Add("icon");
            this.Classes.Add("edit");
        }
    }
}

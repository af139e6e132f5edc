/*
 * A modal hyperlink styled as a delete icon with a modal height of 300; its href is left unchanged
 * when none is given.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal class SmallDeleteButton : ModalHyperLink
    {
        public SmallDeleteButton(string href = null)
        {
            this.Classes.Add("icon");
            this.Classes.Add("delete");
            this.ModalHeight = 300;

            if (href != null)
                this.Href = href;
        }
    }
}

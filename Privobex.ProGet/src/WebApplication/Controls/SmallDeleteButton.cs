/*
 * Modal link styled with the icon and delete CSS classes, with a modal height of 300. The href is
 * set only when one is given.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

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

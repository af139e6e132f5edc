using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// A small edit button that is an A link
/// </summary>
internal sealed class SmallEditButton : ModalHyperLink
{
    /// <summary>
    /// This edit icon opens its target in a modal, while SmallEditButtonLink below is a plain link
    /// with the same look.
    /// </summary>
    public SmallEditButton()
    {
        this.Classes.Add("icon");
        this.Classes.Add("edit");
    }
}
/// <summary>
/// The small, isolated edit icon with no other text
/// </summary>
internal sealed class SmallEditButtonLink : A
{
    public SmallEditButtonLink()
    {
        this.Classes.Add("icon");
        this.Classes.Add("edit");
    }
}

// Stand-in for the maker's web framework: a link that opens a page as a modal page.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

/// <summary>
/// A plain link that opens a page as a modal page.
/// </summary>
public class ModalHyperLink : A
{
    public ModalHyperLink() => AhControls.ToModalLink(this);
    public ModalHyperLink(string? href, params object?[] content) : base(href, content) => AhControls.ToModalLink(this);

    public bool RefreshOnClose
    {
        get => this.Attributes["data-modal-refresh"] != null;
        set => this.Attributes["data-modal-refresh"] = value ? "true" : null;
    }
    public bool UpdateOnClose
    {
        get => this.Attributes["data-modal-update"] != null;
        set => this.Attributes["data-modal-update"] = value ? "true" : null;
    }
}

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
    /// <summary>
    /// The control of the page beneath to render again when the modal page closes.
    /// </summary>
    public SimplePageControl? UpdateOnClose
    {
        get => this.updateOnClose;
        set
        {
            this.updateOnClose = value;
            if (value != null)
                this.ToModalLink(value);
        }
    }
    private SimplePageControl? updateOnClose;
    /// <summary>
    /// The size (in pixels) the modal page opens at; unset, the dialog script picks it.
    /// </summary>
    public int? ModalWidth
    {
        get => int.TryParse(this.Attributes["data-modal-width"], out var width) ? width : null;
        set => this.Attributes["data-modal-width"] = value?.ToString();
    }
    public int? ModalHeight
    {
        get => int.TryParse(this.Attributes["data-modal-height"], out var height) ? height : null;
        set => this.Attributes["data-modal-height"] = value?.ToString();
    }
}

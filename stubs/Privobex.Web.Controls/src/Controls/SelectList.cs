// Stand-in for the maker's web framework: the drop-down list of forms.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

/// <summary>
/// A drop-down list whose posted choice is selected after a postback.
/// </summary>
public class SelectList : Select
{
    public SelectList(params object?[] items) : base(items) { }
}

public class SelectListItem(string? text, string? value, bool selected = false) : Option(text, value, selected)
{
}

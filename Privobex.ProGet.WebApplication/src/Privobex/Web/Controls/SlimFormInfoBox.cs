using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

public sealed class SlimFormInfoBox : Div
{
    public SlimFormInfoBox( InfoBoxType type, params object[] content )
    {
        // full slimform-field height instead of half-height (and the lack of bottom-border)
        // is because this isn't there to give an option context, but to fully inform the user about what's happening

        this.Class = "slim-form-field";
        this.Style = "margin:0; padding:0";
        this.Controls.Add( new InfoBox(type, content) );
    }

    public string Category
    {
        get => this.Attributes["data-category"];
        set => this.Attributes["data-category"] = value;
    }
}

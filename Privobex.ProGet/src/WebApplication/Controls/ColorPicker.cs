/*
 * A text input limited by a pattern to a '#' followed by three or six hex digits. An inline script
 * written right after the input attaches the jQuery ColorPicker plugin, and the plugin's script is
 * added to the base client resources.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class ColorPicker : AhTextInput
{
    public ColorPicker()
    {
        // For example, '#fff' and '#a0b1c2' match, as one or two groups of three hex digits.
        this.Pattern = "#([0-9A-Fa-f]{3}){1,2}";
    }

    public Color? SelectedColor
    {
        get => Color.TryParse(this.Value);
        set => this.Value = value.ToString();
    }

    protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
    {
        base.WriteHtml(writer);
        writer.Write("<script type=\"text/javascript\">");
        // The script finds the input by this control's ID, so the rendered input must carry that
        // ID.
        writer.Write("$('#" + this.ID + "').ColorPicker();");
        writer.Write("</script>");
    }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        foreach (var r in base.GetClientResources())
            yield return r;
        yield return new JavascriptResource("/resources/mapped/Controls/ColorPicker.js");
    }
}

/*
 * Turns a text input into a hex colour field. The value is checked against a pattern and exposed
 * as a parsed colour, and an inline script turns the field into a picker; that script relies on
 * the ColorPicker.js resource registered below.
 */
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

#nullable enable

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ColorPicker : AhTextInput 
    {
        public ColorPicker()
        {
            // Accepts a '#' followed by three or six hex digits, such as "#fff" or "#1a2b3c".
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
            writer.Write("$('#" + this.ID + "').ColorPicker();");
            writer.Write("</script>");
        }
        protected override System.Collections.Generic.IEnumerable<ClientResource> GetClientResources()
        {
            foreach (var cr in base.GetClientResources())
            {
                yield return cr;
            }
            yield return new Privobex.Web.ClientResources.JavascriptResource("/resources/mapped/Controls/ColorPicker.js");
        }
    }
}

/*
 * Embeds an SVG file as an object element whose data attribute is the given URL.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class Svg : Element, ISimpleControl
    {
        public Svg(string href) : base("object")
        {
            this.Attributes.Add("data", href);
            this.Attributes.Add("type", "image/svg+xml");
        }
    }
}

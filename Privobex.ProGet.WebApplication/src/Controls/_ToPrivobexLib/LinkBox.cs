/*
 * A div rendered as a link box with the same icon, title and description layout as
 * IconCharacterLinkBox. Here the icon sits inside a "character-icon-box" wrapper, and the title is
 * a real anchor inside the H3. The href is also stored as a plain attribute on the div itself.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class LinkBox : Div, ILinkBoxItem
    {
        public LinkBox(LinkBoxIconType type, string iconValue, string href, string? title, params object?[] descriptionContent)
        {
            this.Classes.Add("inline-link-box");
            this.Title = title;
            // A div has no native link behaviour, so href is kept only as an attribute here, and
            // the actual navigation link is the anchor in the heading.
            this.Attributes.Add("href", href);

            var d = new Div { Class = "character-icon-box" };

            if (type == LinkBoxIconType.IconFont)
            {
                // The class string is built by interpolation, so an iconValue of "maven" gives the
                // classes "character-icon maven".
                d.Controls.Add(
                    new Div { Class = $"character-icon {iconValue}" }
                );
            }
            else if (type == LinkBoxIconType.Image)
            {
                d.Controls.Add(
                    new Img(iconValue) { Classes = { "character-icon" } }
                );
            }
            else
            {
                d.Controls.Add(
                    new Div(iconValue) { Classes = { "character-icon" } }
                );
            }

            AhControls.Add(
                this.Controls,
                d,
                new H3(new A(href, this.Title)),
                new Div(descriptionContent) { Classes = { "description" } }
            );
        }

        protected override IEnumerable<ClientResources.ClientResource> GetClientResources()
        {
            yield return new ClientResources.JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js");
            yield return new ClientResources.StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css");
            if (UserConfig.DarkMode)
                yield return new ClientResources.StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css");
        }
    }
}

/*
 * An anchor element rendered as a link box: an icon, then an H3 with the title, then a description
 * div. The icon's form depends on LinkBoxIconType, and the LinkBox script and stylesheets are
 * loaded with dark-mode styles added only when dark mode is on. The whole box is the link because
 * the class derives from A.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class IconCharacterLinkBox : A, ILinkBoxItem
    {
        public IconCharacterLinkBox(LinkBoxIconType type, string iconValue, string href, string? title, params object?[] descriptionContent)
        {
            this.Classes.Add("inline-link-box");
            this.Title = title;
            this.Href = href;

            // For IconFont, iconValue becomes an extra CSS class on an empty div. For Image, it is
            // passed to Img. Otherwise it is used as the div's text content.
            if (type == LinkBoxIconType.IconFont)
            {
                this.Controls.Add(
                    new Div { Classes = { "character-icon", iconValue } }
                );
            }
            else if (type == LinkBoxIconType.Image)
            {
                this.Controls.Add(
                    new Img(iconValue) { Class = "character-icon" }
                );
            }
            else
            {
                this.Controls.Add(
                    new Div(iconValue) { Class = "character-icon" }
                );
            }

            AhControls.Add(
                this.Controls,
                new H3(this.Title),
                new Div(descriptionContent) { Class = "description" }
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

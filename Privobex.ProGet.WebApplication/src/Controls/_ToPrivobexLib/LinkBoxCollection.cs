/*
 * A div that groups link-box items and loads the shared LinkBox script and stylesheets. At render
 * time it puts "link-box-collection" first in its class list and emits a script calling
 * LinkBoxCollection.Init with its ID.
 */
namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public sealed class LinkBoxCollection : Div
    {
        public LinkBoxCollection(params ILinkBoxItem?[] boxes)
        {
            // An ID is required because it is passed to LinkBoxCollection.Init in the rendered
            // script.
            this.IsIdRequired = true;

            AhControls.AddRange(this.Controls, boxes);
        }

        protected override IEnumerable<ClientResources.ClientResource> GetClientResources()
        {
            yield return new ClientResources.JavascriptResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.js");
            yield return new ClientResources.StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.css");
            if (UserConfig.DarkMode)
                yield return new ClientResources.StylesheetResource(this.GetType().Assembly, "/Controls/_ToPrivobexLib/LinkBox.cs.DarkMode.css");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Inserting at position 0 makes "link-box-collection" the first class, ahead of any
            // classes that callers added.
            this.Classes.Insert(0, "link-box-collection");
            base.WriteHtml(writer);
            writer.WriteStartTag("script");
            writer.WriteLine($"LinkBoxCollection.Init('{this.ID}')");
            writer.WriteEndTag();
        }
    }
}

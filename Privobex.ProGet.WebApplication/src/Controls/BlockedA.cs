/*
 * Two anchor controls that show their text inside a non-solid info block and carry the
 * "blocked-link" class, and both register the same embedded stylesheet from this assembly.
 * BlockedA uses an error-styled block and a javascript: href in place of a destination. WarnedA
 * uses a warning-styled block and keeps the href it is given.
 */
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class BlockedA : A
    {
        public BlockedA(object text) : base("javascript:return void(0);", string.Empty)
        {
            this.Controls.Add(
                new InfoBlock(text) 
                { 
                    BlockType = InfoBlockType.Error,
                    Solid = false
                }
            );
            this.Classes.Add("blocked-link");
        }
        protected override System.Collections.Generic.IEnumerable<ClientResource> GetClientResources()
        {
            yield return new StylesheetResource(this.GetType().Assembly, "/Controls/BlockedA.cs.css");
        }
    }
    public class WarnedA : A
    {
        public WarnedA(string href, object text) : base(null)
        {
            // The base constructor gets a null href, so the real target is set afterwards through
            // the property.
            this.Href = href;
            this.Controls.Add(
                new InfoBlock(text)
                {
                    BlockType = InfoBlockType.Warning,
                    Solid = false
                }
            );
            this.Classes.Add("blocked-link");
        }
        protected override System.Collections.Generic.IEnumerable<ClientResource> GetClientResources()
        {
            yield return new StylesheetResource(this.GetType().Assembly, "/Controls/BlockedA.cs.css");
        }
    }
}

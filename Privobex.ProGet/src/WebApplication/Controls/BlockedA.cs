/*
 * Link controls that wrap their text in a non-solid info block. BlockedA shows an error-styled
 * block behind a script href instead of a real target, and WarnedA shows a warning-styled block
 * that keeps the given href. Both add the blocked-link class and load the same stylesheet through
 * GetClientResources.
 */
using System.Collections.Generic;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls;

public class BlockedA : A
{
    public BlockedA(object text) : base("javascript:return void(0);", string.Empty)
    {
        this.Controls.Add(
            new InfoBlock(text)
            {
                BlockType = Privobex.Web.Controls.InfoBlockType.Error,
                Solid = false,
            }
        );
        this.Classes.Add("blocked-link");
    }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return new StylesheetResource(this.GetType().Assembly, "/Controls/BlockedA.cs.css");
    }
}

public class WarnedA : A
{
    public WarnedA(string href, object text) : base()
    {
        this.Href = href;
        
        this.Controls.Add(
            new InfoBlock(text)
            {
                BlockType = Privobex.Web.Controls.InfoBlockType.Warning,
                Solid = false,
            }
        );
        // Uses the same blocked-link class as BlockedA, so both pick up rules from
        // BlockedA.cs.css.
        this.Classes.Add("blocked-link");
    }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return new StylesheetResource(this.GetType().Assembly, "/Controls/BlockedA.cs.css");
    }
}

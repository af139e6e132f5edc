/*
 * A script element that, on document ready, passes the IDs of the given elements as a JSON array
 * to AhWeb.RegisterPartialRenderSet. It declares the AH client resource as a dependency.
 */
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Newtonsoft.Json;

namespace Privobex.Web.Controls;

public sealed class PartialRenderSetRegistration : Element
{
    public PartialRenderSetRegistration( params Element[] elements) : base( "script" ) 
    {
        this.Attributes["type"] = "text/javascript";
        this.elements = elements ?? throw new ArgumentNullException( nameof( elements ) );

        foreach (var element in this.elements)
        {
            // Forces an id on each element so that every element has an ID to serialize.
            element.IsIdRequired = true;
        }
    }

    private readonly Element[] elements;

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return PrivobexLibWebCR.AH;
    }
    protected override void WriteInnerHtml(SlimHtmlTextWriter writer) 
    {
        writer.Write("$(function(){");
        // Elements with ids "a" and "b" produce ["a","b"].
        writer.Write("AhWeb.RegisterPartialRenderSet(" + JsonConvert.SerializeObject( this.elements.Select( t => t.ID ) ) + ");");
        writer.Write("});");
    }
}

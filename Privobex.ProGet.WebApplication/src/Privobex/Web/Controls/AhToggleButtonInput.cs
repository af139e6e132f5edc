/*
 * Renders a checkbox inside a div with class "ah-toggle-button", followed by a label bound to it
 * through the for attribute. The checked state is held only in the "checked" attribute.
 * ProcessPost resets that state to false, and SetValue sets it true only when the posted value
 * equals "checked".
 */
using System.Collections.Specialized;
using Privobex.Web;

namespace Privobex.Web.Controls;

public sealed class AhToggleButtonInput : AhInputBase, ISimplePostProcessor, IMandatoryClientIdPolicyContainer
{
    public AhToggleButtonInput( string labelText )
        : base( "checkbox" )
    {
        // The label is always written, so a blank or whitespace label is rejected with
        // ArgumentNullException.
        if ( string.IsNullOrWhiteSpace( labelText ) ) throw new ArgumentNullException( nameof(labelText) );
        this.LabelText = labelText;
        // A checked box posts this fixed value, and SetValue compares against it.
        this.Attributes["value"] = "checked";
    }

    /// <summary>
    /// The label's for attribute refers to this ID, so an id is always required.
    /// </summary>
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

    public bool Checked
    {
        get => this.Attributes["checked"] == "checked";
        // False stores null instead of an empty string, and the getter then reads it as unchecked.
        set => this.Attributes["checked"] = value ? "checked" : null;
    }
    public string LabelText { get; set; }
    public string DescriptionText { get; set; }
    public AttributeCollection LabelAttributes { get; } = new AttributeCollection();

    void ISimplePostProcessor.ProcessPost( NameValueCollection form ) => this.Checked = false;
    protected override void SetValue( string value ) => this.Checked = value == "checked";

    protected override void WriteHtml( SlimHtmlTextWriter writer )
    {
        if ( !this.Visible ) return;

        writer.WriteStartTag( "div" );
        writer.WriteAttribute( "class", "ah-toggle-button" );
        base.WriteHtml( writer );

        writer.WriteStartTag( "label" );
        writer.WriteAttributes( this.LabelAttributes );
        writer.WriteAttribute( "for", this.ID );
        // When a description is present, the label becomes an h3 heading followed by a description
        // span; otherwise it is plain encoded text.
        if ( !string.IsNullOrWhiteSpace( this.DescriptionText ) )
        {
            writer.WriteStartTag( "h3" );
            writer.WriteEncodedText( this.LabelText );
            writer.WriteEndTag();
            writer.WriteStartTag( "span" );
            writer.WriteAttribute( "class", "description" );
            writer.WriteEncodedText( this.DescriptionText );
            writer.WriteEndTag();
        }
        else
        {
            writer.WriteEncodedText( this.LabelText );
        }
        writer.WriteEndTag();
        writer.WriteEndTag();
    }
}

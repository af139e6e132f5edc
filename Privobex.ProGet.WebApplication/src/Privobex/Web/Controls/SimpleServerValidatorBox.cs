/*
 * An error InfoBox that shows the message from a server-side validation delegate. ValidateAsync
 * prefers the async delegate and stores the result. BeforeWriteHtmlAsync then hides the box when
 * the result is valid, or adds the message as content. Without a prior validation, the stored
 * default is valid and the box stays hidden.
 */
namespace Privobex.Web.Controls;

public sealed class SimpleServerValidatorBox : InfoBox, ISimpleValidator
{
    public SimpleServerValidatorBox( Func<ValidationResults> serverValidate )
        : this()
    {
        this.serverValidate = serverValidate ?? throw new System.ArgumentNullException( "serverValidate" );
    }
    public SimpleServerValidatorBox( Func<System.Threading.Tasks.Task<ValidationResults>> serverValidateAsync )
        : this()
    {
        this.serverValidateAsync = serverValidateAsync ?? throw new System.ArgumentNullException( "serverValidateAsync" );
    }

    /// <summary>
    /// Both public constructors chain here, so the box type is always Error.
    /// </summary>
    private SimpleServerValidatorBox()
    {
        this.BoxType = InfoBoxType.Error;
    }

    /// <summary>
    /// Initialized from true through the conversion from bool, so the state counts as valid until
    /// validation runs.
    /// </summary>
    private ValidationResults validationResults = true;
    private readonly Func<ValidationResults> serverValidate;
    private readonly Func<Task<ValidationResults>> serverValidateAsync;

    protected override Task BeforeWriteHtmlAsync()
    {
        if (this.validationResults.IsValid)
        {
            this.Visible = false;
        }
        else
        {
            // The message is added each time this method runs.
            AhControls.Add( this.Controls, this.validationResults.Message );
        }

        return base.BeforeWriteHtmlAsync();
    }

    async Task<ValidationResults> ISimpleValidator.ValidateAsync()
    {
        if ( this.serverValidateAsync != null )
        {
            this.validationResults = await this.serverValidateAsync();
        }
        else if ( this.serverValidate != null )
        {
            this.validationResults = this.serverValidate();
        }
        else
        {
            this.validationResults = true;
        }

        return this.validationResults;
    }
}

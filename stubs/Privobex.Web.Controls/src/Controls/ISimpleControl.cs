// Stand-in for the maker's web framework: the interfaces of page controls.
using System.Collections.Specialized;

namespace Privobex.Web.Controls;

/// <summary>
/// Anything that renders HTML on a page.
/// </summary>
public interface ISimpleControl
{
    void WriteHtml(SlimHtmlTextWriter writer);
}

/// <summary>
/// A control that decides itself whether it needs a client ID; null leaves it to the control.
/// </summary>
public interface IMandatoryClientIdPolicyContainer
{
    string? ID { get; set; }
    bool? IsIdRequired { get; }
}

/// <summary>
/// A control that receives the values posted back under its key (its name attribute).
/// </summary>
public interface ISimplePostControl
{
    string Key { get; set; }
    void SetValues(string[] values);
}

/// <summary>
/// A control that sees the whole posted form before posted values are handed out.
/// </summary>
public interface ISimplePostProcessor
{
    void ProcessPost(NameValueCollection form);
}

/// <summary>
/// A control that handles a postback event aimed at it (for example a click).
/// </summary>
public interface ISimpleEventProcessor
{
    Task ProcessEventAsync(string eventName, string eventArgument);
}

/// <summary>
/// A control that answers a callback request aimed at it (a page request whose CallbackField
/// names the control) by writing its own response, such as the rows of a table as JSON.
/// </summary>
public interface ISimpleCallbackHandler
{
    Task ProcessRequestAsync(AhHttpContext context, string eventName, string eventArgument);
}

/// <summary>
/// A control that answers requests of the page for its data (such as suggestions for the text
/// typed) with JSON; see SimplePageBase.ControlDataField.
/// </summary>
internal interface IControlDataProvider
{
    Task<string> GetDataJsonAsync(AhHttpContext context, string term);
}

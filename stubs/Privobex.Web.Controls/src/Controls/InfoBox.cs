// Stand-in for the maker's web framework: boxes and blocks that show a message.
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls;

/// <summary>
/// A box around a message: a div of class "info-box" and the box type in lower case.
/// </summary>
public class InfoBox : Div
{
    public InfoBox() { }
    public InfoBox(params object?[] content) : base(content) { }
    public InfoBox(InfoBoxType type, params object?[] content) : base(content) => this.BoxType = type;

    public InfoBoxType BoxType { get; set; } = InfoBoxType.Normal;
    /// <summary>
    /// The box's content; setting it replaces the content.
    /// </summary>
    public object?[] Contents
    {
        get => [.. this.Controls];
        set
        {
            this.Controls.Clear();
            AhControls.Add(this.Controls, value);
        }
    }

    /// <summary>
    /// Adds content to the box and returns the box.
    /// </summary>
    public InfoBox Add(params object?[] content)
    {
        AhControls.Add(this.Controls, content);
        return this;
    }

    public static InfoBox Info(params object?[] content) => new(InfoBoxType.Info, content);
    public static InfoBox Warning(params object?[] content) => new(InfoBoxType.Warning, content);
    public static InfoBox Error(params object?[] content) => new(InfoBoxType.Error, content);
    public static InfoBox Success(params object?[] content) => new(InfoBoxType.Success, content);

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Classes.Insert(0, "info-box");
        this.Classes.Insert(1, this.BoxType.ToString().ToLowerInvariant());
        base.WriteHtml(writer);
    }
}

public enum InfoBoxType
{
    Normal, None, Default, Plain, Info, Information, Informational, Notice, Note, Notification, Event, Hint, HelpInfo, Education, Recommendation,
    Key, Primary, Neutral, NeutralFeedback, Success, Good, Awesome, Question, Important, Attention, Exclamation, Warning, Warn, WarningHighlighted,
    Error, Exception, Invalid, Disabled
}

/// <summary>
/// A one-line message: a div of class "info-block", the block type in lower case, and "solid"
/// unless Solid is turned off.
/// </summary>
public class InfoBlock : Div
{
    /// <summary>
    /// Strings given as content are written HTML-encoded, as for any element.
    /// </summary>
    public InfoBlock(params object?[] text) : base(text) { }
    public InfoBlock(InfoBlockType type, params object?[] innerHtml) : base(innerHtml) => this.BlockType = type;

    public InfoBlockType BlockType { get; set; } = InfoBlockType.Information;
    public bool Solid { get; set; } = true;

    public static InfoBlock Info(params object?[] content) => new(InfoBlockType.Info, content);
    public static InfoBlock None(params object?[] content) => new(InfoBlockType.None, content);
    public static InfoBlock Warning(params object?[] content) => new(InfoBlockType.Warning, content);
    public static InfoBlock Error(params object?[] content) => new(InfoBlockType.Error, content);
    public static InfoBlock Success(params object?[] content) => new(InfoBlockType.Success, content);

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Classes.Insert(0, "info-block");
        this.Classes.Insert(1, this.BlockType.ToString().ToLowerInvariant());
        if (this.Solid)
            this.Classes.Add("solid");
        base.WriteHtml(writer);
    }
}

public enum InfoBlockType
{
    None, Default, Normal, Plain, Custom, Compact, Hidden, Clear, Information, Info, Note, Notice, Status, Link, Layer, Key, Question, Neutral,
    Secondary, Muted, Dull, Gray, Inverse, Success, Green, Awesome, Warning, Warn, Yellow, AlertWarning, Error, Failure, Exception, Red, AlertError,
    AlertNone, Expired, Disabled, Progress, Working, Running, Processing, Queued, Pending, Initializing, Loading, LoadingPromise, Validating,
    Assessing, WorkInProgress, Priority, Purple, Unknown
}

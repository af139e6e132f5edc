// Stand-in for the maker's web framework: further form controls (file upload, tag picker,
// searchable drop-down, filters) and a two-column layout.
using Privobex.Web.Controls.SimpleHtml;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls;

/// <summary>
/// A file input; after a postback UploadedFile reads the posted file (null when none was sent).
/// </summary>
public class AhFileUpload : Element, ISimplePostControl, ISimplePostProcessor
{
    public AhFileUpload() : base("input") => this.Attributes["type"] = "file";

    public Stream? UploadedFile { get; private set; }
    public string? FileName { get; private set; }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values)
    {
    }
    void ISimplePostProcessor.ProcessPost(System.Collections.Specialized.NameValueCollection form)
    {
        var request = AhHttpContext.Current?.Request;
        var key = ((ISimplePostControl)this).Key;
        var file = key != null && request != null && request.NativeRequest.HasFormContentType ? request.NativeRequest.Form.Files.GetFile(key) : null;
        if (file != null && file.Length > 0)
        {
            this.UploadedFile = file.OpenReadStream();
            this.FileName = file.FileName;
        }
    }
}

/// <summary>
/// A multi-select list of tags (the available ones and those selected); after a postback
/// SelectedTags holds the chosen ones.
/// </summary>
public class TagTextBox : ServerValidatedElement, ISimplePostControl
{
    private readonly IEnumerable<string> availableTags;

    public TagTextBox() : this([]) { }
    public TagTextBox(IEnumerable<string> availableTags, IEnumerable<string>? selectedTags = null) : base("select")
    {
        this.availableTags = availableTags;
        this.SelectedTags = selectedTags?.ToList() ?? [];
        this.Attributes["multiple"] = "multiple";
        this.Classes.Add("tag-text-box");
    }

    public List<string> SelectedTags { get; set; }
    /// <summary>
    /// The tags offered for selection.
    /// </summary>
    public IEnumerable<string> Tags => this.availableTags;
    public string? Placeholder
    {
        get => this.Attributes["data-placeholder"];
        set => this.Attributes["data-placeholder"] = value;
    }
    public bool Required
    {
        get => this.Attributes["required"] != null;
        set => this.Attributes["required"] = value ? "required" : null;
    }
    public bool AllowTagCreation
    {
        get => this.Attributes["data-allow-create"] != null;
        set => this.Attributes["data-allow-create"] = value ? "true" : null;
    }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values) => this.SelectedTags = [.. values];
    /// <summary>
    /// The selected tags, comma-separated.
    /// </summary>
    protected override string? ValidatedValue => string.Join(",", this.SelectedTags);

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        foreach (var tag in this.availableTags.Union(this.SelectedTags))
            ((ISimpleControl)new Option(tag, tag, this.SelectedTags.Contains(tag))).WriteHtml(writer);
    }
}

public class TagTextBox2(IEnumerable<string> availableTags, IEnumerable<string>? selectedTags = null) : TagTextBox(availableTags, selectedTags)
{
}

/// <summary>
/// A date input.
/// </summary>
public class AhDateInput : AhInputBase
{
    public AhDateInput() : base("date") { }

    /// <summary>
    /// The chosen day (the input's value, written yyyy-MM-dd); null when empty or unreadable.
    /// </summary>
    public new DateOnly? Value
    {
        get => DateOnly.TryParseExact(base.Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) ? day : null;
        set => base.Value = value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// A link that opens its page in a new window of the given size in pixels.
/// </summary>
public class PopupHyperlink : A
{
    public PopupHyperlink(string? href, params object?[] content) : base(href, content) { }

    public int WindowWidth { get; set; } = 800;
    public int WindowHeight { get; set; } = 600;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.Attributes["onclick"] = "window.open(this.href,'_blank','width=" + this.WindowWidth + ",height=" + this.WindowHeight + "');return false;";
        base.WriteHtml(writer);
    }
}

/// <summary>
/// A style element with the given CSS.
/// </summary>
public class StyleBlock(string css) : SimplePageControl
{
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (this.Visible)
            writer.Write("<style type=\"text/css\">" + css + "</style>");
    }
}

/// <summary>
/// A drop-down list with a search box (class "select2"). With GetOptionsAsync, the options are
/// those it gives for an empty search when the page is written, and the browser can ask for the
/// options of a search at data-options-url (the page answers with [{id, text}] as JSON); a
/// selected or posted value that is not among the options yet is added as an option.
/// </summary>
public class Select2 : Select, IControlDataProvider
{
    public Select2(params object?[] items) : base(items) => this.Classes.Add("select2");

    public Func<string, AhHttpContext, IAsyncEnumerable<Option>>? GetOptionsAsync { get; set; }
    /// <summary>
    /// Lets the user enter a value that is not among the options.
    /// </summary>
    public bool AllowOptionCreation
    {
        get => this.Attributes["data-tags"] != null;
        set => this.Attributes["data-tags"] = value ? "true" : null;
    }
    public string? PlaceHolder
    {
        get => this.Attributes["data-placeholder"];
        set => this.Attributes["data-placeholder"] = value;
    }
    public bool AllowMultiple
    {
        get => this.Multiple;
        set => this.Multiple = value;
    }

    protected override void SelectValues(string[] values)
    {
        base.SelectValues(values);
        if (this.GetOptionsAsync != null || this.AllowOptionCreation)
        {
            foreach (var value in values.Where(v => !this.Items.Any(i => i.Value == v)))
                this.Items.Add(new Option(value, value, true));
        }
    }

    async Task<string> IControlDataProvider.GetDataJsonAsync(AhHttpContext context, string term)
    {
        var options = this.GetOptionsAsync != null ? await this.GetOptionsAsync(term, context).ToListAsync(context.CancellationToken).ConfigureAwait(false) : [];
        return JavaScript.ToJson(options.Select(o => new { id = o.Value, text = o.InnerText }));
    }

    protected override async Task BeforeWriteHtmlAsync()
    {
        if (this.GetOptionsAsync != null)
        {
            var context = AhHttpContext.Current!;
            this.Attributes["data-options-url"] = PageFree.SimplePageBase.GetControlDataUrl(context, this.ID!);
            await foreach (var option in this.GetOptionsAsync(string.Empty, context).ConfigureAwait(false))
            {
                var index = this.Items.FindIndex(i => i.Value == option.Value);
                if (index < 0)
                {
                    this.Items.Add(option);
                }
                else
                {
                    option.Selected = this.Items[index].Selected;
                    this.Items[index] = option;
                }
            }
        }
        await base.BeforeWriteHtmlAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Query string filters of a list: when one of the inputs changes, the page is loaded again with
/// the input's value as the named argument. Filters are added with a collection initializer
/// (<c>{ { "Count", ddlCount } }</c>). Several controls may be given as the filtered targets.
/// </summary>
public class SimpleFilter(ISimpleControl target, params ISimpleControl[] otherTargets) : SimplePageControl, System.Collections.IEnumerable
{
    private readonly List<(string Name, Element Input)> filters = [];

    public ISimpleControl Target { get; } = target;
    public IReadOnlyList<ISimpleControl> OtherTargets { get; } = otherTargets;

    public void Add(string name, Element input)
    {
        input.IsIdRequired = true;
        this.filters.Add((name, input));
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.filters.GetEnumerator();

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible || this.filters.Count == 0)
            return;

        writer.Write("<script type=\"text/javascript\">document.addEventListener('DOMContentLoaded',function(){");
        foreach (var (name, input) in this.filters)
        {
            writer.Write("document.getElementById(" + JavaScript.ToJson(input.ID) + ").addEventListener('change',function(){var u=new URL(window.location.href);u.searchParams.set(" + JavaScript.ToJson(name) + ",this.value);window.location.href=u;});");
        }
        writer.Write("});</script>");
    }
}

// Stand-in for the maker's web framework: the plain HTML elements pages build their content from.
namespace Privobex.Web.Controls.SimpleHtml;

public class Div : Element
{
    public Div() : base("div") { }
    public Div(object? content) : base("div", content) { }
    public Div(params object?[] content) : base("div", content) { }
}

public class Span : Element
{
    public Span() : base("span") { }
    public Span(object? content) : base("span", content) { }
    public Span(params object?[] content) : base("span", content) { }
}

public class P : Element
{
    public P() : base("p") { }
    public P(object? content) : base("p", content) { }
    public P(params object?[] content) : base("p", content) { }

    /// <summary>
    /// Replaces the paragraph's content with the text, written HTML-encoded.
    /// </summary>
    public string? Text
    {
        get => this.InnerText;
        set => this.InnerText = value;
    }
}

public class I : Element
{
    public I() : base("i") { }
    public I(object? content) : base("i", content) { }
    public I(params object?[] content) : base("i", content) { }
}

public class B : Element
{
    public B() : base("b") { }
    public B(object? content) : base("b", content) { }
    public B(params object?[] content) : base("b", content) { }
}

public class Pre : Element
{
    public Pre() : base("pre") { }
    public Pre(object? content) : base("pre", content) { }
    public Pre(params object?[] content) : base("pre", content) { }
}

public class Label : Element
{
    public Label() : base("label") { }
    public Label(object? content) : base("label", content) { }
    public Label(params object?[] content) : base("label", content) { }
}

public class Ul : Element
{
    public Ul() : base("ul") { }
    public Ul(object? content) : base("ul", content) { }
    public Ul(params object?[] content) : base("ul", content) { }
}

public class Ol : Element
{
    public Ol() : base("ol") { }
    public Ol(object? content) : base("ol", content) { }
    public Ol(params object?[] content) : base("ol", content) { }
}

public class Li : Element
{
    public Li() : base("li") { }
    public Li(object? content) : base("li", content) { }
    public Li(params object?[] content) : base("li", content) { }
}

public class H1 : Element
{
    public H1() : base("h1") { }
    public H1(object? content) : base("h1", content) { }
    public H1(params object?[] content) : base("h1", content) { }
}

public class H2 : Element
{
    public H2() : base("h2") { }
    public H2(object? content) : base("h2", content) { }
    public H2(params object?[] content) : base("h2", content) { }
}

public class H3 : Element
{
    public H3() : base("h3") { }
    public H3(object? content) : base("h3", content) { }
    public H3(params object?[] content) : base("h3", content) { }
}

public class H4 : Element
{
    public H4() : base("h4") { }
    public H4(object? content) : base("h4", content) { }
    public H4(params object?[] content) : base("h4", content) { }
}

public class H5 : Element
{
    public H5() : base("h5") { }
    public H5(object? content) : base("h5", content) { }
    public H5(params object?[] content) : base("h5", content) { }
}

public class H6 : Element
{
    public H6() : base("h6") { }
    public H6(object? content) : base("h6", content) { }
    public H6(params object?[] content) : base("h6", content) { }
}

public class Img : Element
{
    public Img() : base("img") { }
    public Img(string? src) : base("img") => this.Src = src;
    public Img(string? src, string? alt) : base("img")
    {
        this.Src = src;
        this.Alt = alt;
    }

    public string? Src
    {
        get => this.Attributes["src"];
        set => this.Attributes["src"] = value;
    }
    public string? Alt
    {
        get => this.Attributes["alt"];
        set => this.Attributes["alt"] = value;
    }
}

/// <summary>
/// A link. With a single string argument the string is the link's address; when Href is then
/// set as well, that first string is taken as the link text instead.
/// </summary>
public class A : Element
{
    private bool hrefFromConstructor;

    public A() : base("a") { }
    public A(string? href) : base("a")
    {
        this.Href = href;
        this.hrefFromConstructor = true;
    }
    public A(object? content) : base("a", content) { }
    public A(params object?[] content) : base("a", content) { }
    public A(string? href, params object?[] content) : base("a", content) => this.Href = href;

    public string? Href
    {
        get => this.Attributes["href"];
        set
        {
            if (this.hrefFromConstructor && this.Controls.Count == 0)
                this.Controls.Add(new LiteralText(this.Attributes["href"]));
            this.hrefFromConstructor = false;
            this.Attributes["href"] = value;
        }
    }
    public string? Target
    {
        get => this.Attributes["target"];
        set => this.Attributes["target"] = value;
    }
    /// <summary>
    /// Replaces the link's content with the text (or control).
    /// </summary>
    public object? Text
    {
        get => this.InnerText;
        set
        {
            this.hrefFromConstructor = false;
            this.Controls.Clear();
            AhControls.Add(this.Controls, value);
        }
    }
}

/// <summary>
/// A drop-down list; after a postback the posted choice is selected.
/// </summary>
public class Select : ServerValidatedElement, ISimplePostControl
{
    public Select() : base("select") { }
    /// <summary>
    /// The options, given one by one or as sequences.
    /// </summary>
    public Select(params object?[] items) : base("select") => this.Items.AddRange(items.SelectMany(i => i as IEnumerable<Option> ?? (i is Option o ? [o] : [])));

    public List<Option> Items { get; } = [];
    public List<Option> Options => this.Items;
    public bool Required
    {
        get => this.Attributes["required"] != null;
        set => this.Attributes["required"] = value ? "required" : null;
    }
    public bool Multiple
    {
        get => this.Attributes["multiple"] != null;
        set => this.Attributes["multiple"] = value ? "multiple" : null;
    }
    /// <summary>
    /// The value of the first selected option, else of the first option; setting it selects the
    /// option with that value.
    /// </summary>
    public string? SelectedValue
    {
        get => (this.Items.FirstOrDefault(i => i.Selected) ?? this.Items.FirstOrDefault())?.Value;
        set => this.SelectedValues = value == null ? [] : [value];
    }
    public string[] SelectedValues
    {
        get => this.Items.Where(i => i.Selected).Select(i => i.Value ?? string.Empty).ToArray();
        set => this.SelectValues(value);
    }

    protected virtual void SelectValues(string[] values)
    {
        foreach (var item in this.Items)
            item.Selected = values.Contains(item.Value);
    }

    string ISimplePostControl.Key
    {
        get => this.Attributes["name"]!;
        set => this.Attributes["name"] = value;
    }
    void ISimplePostControl.SetValues(string[] values) => this.SelectedValues = values;
    protected override string? ValidatedValue => this.SelectedValue;

    protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        foreach (var group in this.Items.GroupBy(i => i.OptGroup))
        {
            if (group.Key != null)
            {
                writer.WriteStartTag("optgroup");
                writer.WriteAttribute("label", group.Key);
            }
            foreach (var item in group)
                ((ISimpleControl)item).WriteHtml(writer);
            if (group.Key != null)
                writer.WriteEndTag();
        }
        base.WriteInnerHtml(writer);
    }
}

public class Option : Element
{
    public Option() : base("option") { }
    public Option(string? text) : this(text, text) { }
    public Option(string? text, string? value, bool selected = false) : base("option", text)
    {
        this.Value = value;
        this.Selected = selected;
    }

    public string? Value
    {
        get => this.Attributes["value"];
        set => this.Attributes["value"] = value ?? string.Empty;
    }
    public string? Text
    {
        get => this.InnerText;
        set => this.InnerText = value;
    }
    /// <summary>
    /// The label of the option group the option is listed under; null for none.
    /// </summary>
    public string? OptGroup { get; set; }
    public bool Selected
    {
        get => this.Attributes["selected"] != null;
        set => this.Attributes["selected"] = value ? "selected" : null;
    }
}

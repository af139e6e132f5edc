// Stand-in for the maker's web framework: an HTML element with attributes and child controls.
using System.Collections;
using System.Collections.ObjectModel;

namespace Privobex.Web.Controls;

/// <summary>
/// An HTML element: its tag, attributes, CSS classes and children. Strings given as content are
/// written HTML-encoded.
/// </summary>
public class Element : SimplePageControl
{
    public Element(string tagName) => this.TagName = tagName;
    public Element(string tagName, object? content) : this(tagName) => AhControls.Add(this.Controls, content);
    public Element(string tagName, params object?[] content) : this(tagName) => AhControls.Add(this.Controls, content);

    public string TagName { get; }
    public AttributeCollection Attributes { get; } = new();
    public ClassCollection Classes { get; } = [];
    /// <summary>
    /// The CSS classes as one space-separated string.
    /// </summary>
    public string? Class
    {
        get => this.Classes.Count > 0 ? string.Join(" ", this.Classes) : null;
        set
        {
            this.Classes.Clear();
            this.Classes.AddRange((value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }
    public string? Style
    {
        get => this.Attributes["style"];
        set => this.Attributes["style"] = value;
    }
    public string? Title
    {
        get => this.Attributes["title"];
        set => this.Attributes["title"] = value;
    }
    /// <summary>
    /// Replaces the children with the text, written HTML-encoded.
    /// </summary>
    public string? InnerText
    {
        get => string.Concat(this.Controls.OfType<LiteralText>().Select(t => t.Text));
        set
        {
            this.Controls.Clear();
            if (!string.IsNullOrEmpty(value))
                this.Controls.Add(new LiteralText(value));
        }
    }

    /// <summary>
    /// Replaces the children with HTML, written as it is.
    /// </summary>
    public string? InnerHtml
    {
        get => string.Concat(this.Controls.OfType<LiteralHtml>().Select(t => t.Text));
        set
        {
            this.Controls.Clear();
            if (!string.IsNullOrEmpty(value))
                this.Controls.Add(new LiteralHtml(value));
        }
    }

    /// <summary>
    /// Raised just before the element is written, so handlers can still change its attributes or
    /// hide it.
    /// </summary>
    public event EventHandler<AttributeMungeEventArgs>? AttributeMunge;

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.AttributeMunge?.Invoke(this, new AttributeMungeEventArgs(this.Attributes));
        if (!this.Visible)
            return;

        writer.WriteStartTag(this.TagName);
        if (this.ID != null)
            writer.WriteAttribute("id", this.ID);
        writer.WriteAttribute("class", this.Class);
        if (this is ISimplePostControl post && this.Attributes["name"] == null)
            writer.WriteAttribute("name", post.Key);
        writer.WriteAttributes(this.Attributes);
        this.WriteInnerHtml(writer);
        writer.WriteEndTag();
    }
}

public sealed class AttributeMungeEventArgs(AttributeCollection attributes) : EventArgs
{
    public AttributeCollection Attributes { get; } = attributes;
}

/// <summary>
/// The attributes of an element, in the order they were set. Reading a missing attribute gives
/// null, and setting one to null removes it.
/// </summary>
public sealed class AttributeCollection : IEnumerable<KeyValuePair<string, string?>>
{
    private readonly List<KeyValuePair<string, string?>> items = [];

    public string? this[string name]
    {
        get => this.items.FirstOrDefault(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        set
        {
            var index = this.items.FindIndex(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase));
            if (value == null)
            {
                if (index >= 0)
                    this.items.RemoveAt(index);
            }
            else if (index >= 0)
            {
                this.items[index] = new(name, value);
            }
            else
            {
                this.items.Add(new(name, value));
            }
        }
    }

    public int Count => this.items.Count;

    public bool ContainsKey(string name) => this[name] != null;

    public void Add(string name, string? value) => this[name] = value;
    public string? GetValueOrDefault(string name) => this[name];

    public IEnumerator<KeyValuePair<string, string?>> GetEnumerator() => this.items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}

/// <summary>
/// The CSS classes of an element; empty names and repeats are ignored.
/// </summary>
public sealed class ClassCollection : Collection<string>
{
    public void AddRange(IEnumerable<string> names)
    {
        foreach (var name in names)
            this.Add(name);
    }
    public void AddRange(params string[] names) => this.AddRange((IEnumerable<string>)names);

    protected override void InsertItem(int index, string item)
    {
        if (!string.IsNullOrWhiteSpace(item) && !this.Contains(item))
            base.InsertItem(Math.Min(index, this.Count), item);
    }
}

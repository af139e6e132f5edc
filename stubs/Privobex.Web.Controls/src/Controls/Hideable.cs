// Stand-in for the maker's web framework: content shown or hidden in the browser as other inputs
// change.
using System.Collections;
using System.Text;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls;

/// <summary>
/// Content shown only while all its conditions hold, checked in the browser whenever one of the
/// inputs they watch changes; conditions are added with a collection initializer
/// (<c>{ Hideable.ShowIf(ddl, "x") }</c>).
/// </summary>
public class Hideable : Element, IEnumerable<Hideable.Condition>
{
    private readonly List<Condition> conditions = [];

    public Hideable(params object?[] content) : base("div", content) => this.IsIdRequired = true;

    /// <summary>
    /// Shown while the input's value is one of <paramref name="values"/>.
    /// </summary>
    public static Condition ShowIf(Element input, params string?[] values) => new(input, values, false, false);
    public static Condition HideIf(Element input, params string?[] values) => new(input, values, false, true);
    public static Condition ShowIfChecked(Element input) => new(input, [], true, false);
    public static Condition HideIfChecked(Element input) => new(input, [], true, true);

    public Hideable Add(Condition condition)
    {
        this.conditions.Add(condition);
        return this;
    }
    public Hideable With(Condition condition) => this.Add(condition);

    public IEnumerator<Condition> GetEnumerator() => this.conditions.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        base.WriteHtml(writer);
        if (this.conditions.Count == 0)
            return;

        var tests = new StringBuilder();
        foreach (var c in this.conditions)
        {
            var id = JavaScript.ToJson(c.Input.ID);
            var test = c.Checked
                ? "document.getElementById(" + id + ").checked"
                : JavaScript.ToJson(c.Values) + ".indexOf(document.getElementById(" + id + ").value)>=0";
            tests.Append("&&" + (c.Negate ? "!" : string.Empty) + "(" + test + ")");
        }

        writer.Write("<script type=\"text/javascript\">(function(){var h=document.getElementById(" + JavaScript.ToJson(this.ID) + ");");
        writer.Write("function u(){h.style.display=(true" + tests + ")?'':'none';}");
        foreach (var id in this.conditions.Select(c => c.Input.ID).Distinct())
            writer.Write("document.getElementById(" + JavaScript.ToJson(id) + ").addEventListener('change',u);");
        writer.Write("u();})();</script>");
    }

    public sealed class Condition
    {
        internal Condition(Element input, string?[] values, bool isChecked, bool negate)
        {
            input.IsIdRequired = true;
            this.Input = input;
            this.Values = values;
            this.Checked = isChecked;
            this.Negate = negate;
        }

        internal Element Input { get; }
        internal string?[] Values { get; }
        internal bool Checked { get; }
        internal bool Negate { get; }
    }
}

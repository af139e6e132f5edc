// Stand-in for the maker's web framework: the base of page controls.
using System.Collections;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls;

/// <summary>
/// A control with child controls. Its life on a page: InitializeAsync when the page is built,
/// then BeforeWriteHtmlAsync and WriteHtml when it is rendered; GetClientResources names the
/// scripts and styles it needs. A hidden control (Visible false) renders nothing. Content can be
/// given with a collection initializer (it is added as AhControls.Add adds it).
/// </summary>
public class SimplePageControl : ISimpleControl, IEnumerable<ISimpleControl>
{
    private IList<ISimpleControl>? controls;
    private string? id;

    public SimplePageControl()
    {
    }
    public SimplePageControl(params object?[] content) => AhControls.Add(this.Controls, content);

    public IList<ISimpleControl> Controls => this.controls ??= this.CreateControlCollection();
    public void Add(params object?[]? content) => AhControls.Add(this.Controls, content);
    public IEnumerator<ISimpleControl> GetEnumerator() => this.Controls.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    public SimplePageControl? Parent { get; internal set; }
    /// <summary>
    /// The page being served for the current request.
    /// </summary>
    public SimplePageBase? Page => AhHttpContext.Current?.Handler as SimplePageBase;
    public bool Visible { get; set; } = true;
    /// <summary>
    /// The client ID: the one set, else one generated on first read.
    /// </summary>
    public virtual string? ID
    {
        get
        {
            if (this.id == null && this.IsIdRequired)
                this.id = GenerateId();
            return this.id;
        }
        set => this.id = value;
    }
    /// <summary>
    /// True when the control must have a client ID (it is then generated if not set).
    /// </summary>
    public bool IsIdRequired
    {
        get => this.isIdRequired ?? (this as IMandatoryClientIdPolicyContainer)?.IsIdRequired ?? (this is ISimplePostControl or ISimpleEventProcessor);
        set => this.isIdRequired = value;
    }
    private bool? isIdRequired;

    public string? ClientID => this.ID;

    internal bool HasId => this.id != null;

    protected virtual IList<ISimpleControl> CreateControlCollection() => new SimpleControlCollection(this);
    protected virtual Task InitializeAsync() => this.ForEachChildAsync(c => c.InitializeAsync());
    protected virtual Task BeforeWriteHtmlAsync() => this.ForEachChildAsync(c => c.BeforeWriteHtmlAsync());
    protected virtual IEnumerable<ClientResource> GetClientResources() => [];
    protected virtual void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (this.Visible)
            this.WriteInnerHtml(writer);
    }
    protected virtual void WriteInnerHtml(SlimHtmlTextWriter writer)
    {
        foreach (var c in this.Controls)
            c.WriteHtml(writer);
    }

    void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);

    /// <summary>
    /// The rendered HTML of the control.
    /// </summary>
    public override string ToString()
    {
        using var s = new StringWriter();
        using var writer = new SlimHtmlTextWriter(s);
        this.WriteHtml(writer);
        return s.ToString();
    }

    internal Task InitializeTreeAsync() => this.InitializeAsync();
    internal Task BeforeWriteTreeAsync() => this.BeforeWriteHtmlAsync();
    internal IEnumerable<ClientResource> GetOwnClientResources() => this.GetClientResources();

    private async Task ForEachChildAsync(Func<SimplePageControl, Task> action)
    {
        foreach (var c in this.Controls.OfType<SimplePageControl>().ToList())
            await action(c).ConfigureAwait(false);
    }
    private static string GenerateId()
    {
        var items = AhHttpContext.Current?.Items;
        if (items == null)
            return "ah" + Interlocked.Increment(ref fallbackCounter);

        var next = items.TryGetValue(IdCounterKey, out var n) ? (int)n! + 1 : 1;
        items[IdCounterKey] = next;
        return "ah" + next;
    }
    private static readonly object IdCounterKey = new();
    private static int fallbackCounter;
}

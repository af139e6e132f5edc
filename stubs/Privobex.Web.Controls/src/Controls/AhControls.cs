// Stand-in for the maker's web framework: helpers that add content to control collections.
using System.Collections;

namespace Privobex.Web.Controls;

public static class AhControls
{
    /// <summary>
    /// Adds content to a control collection: controls as they are, strings and other values as
    /// HTML-encoded text, sequences item by item; nulls are skipped.
    /// </summary>
    public static void Add(this IList<ISimpleControl> controls, params object?[]? content)
    {
        if (content == null)
            return;

        foreach (var item in content)
        {
            switch (item)
            {
                case null:
                    break;
                case ISimpleControl control:
                    controls.Add(control);
                    break;
                case string text:
                    controls.Add(new LiteralText(text));
                    break;
                case IEnumerable items:
                    controls.Add(items.Cast<object?>().ToArray());
                    break;
                default:
                    controls.Add(new LiteralText(item.ToString()));
                    break;
            }
        }
    }
    public static void AddRange(this IList<ISimpleControl> controls, params object?[] content) => controls.Add(content);
    /// <summary>
    /// Adds content as Add does and returns the collection, so further calls can be chained.
    /// </summary>
    public static IList<ISimpleControl> AddFluent(this IList<ISimpleControl> controls, params object?[]? content)
    {
        controls.Add(content);
        return controls;
    }
    /// <summary>
    /// Adds items to a typed control collection (for example the rows of a table); nulls are
    /// skipped.
    /// </summary>
    public static void Add<T>(this IList<T> collection, params T?[] items) where T : ISimpleControl
    {
        foreach (var item in items)
        {
            if (item is not null)
                collection.Add(item);
        }
    }
    public static void AddRange<T>(this IList<T> collection, IEnumerable<T> items) where T : ISimpleControl => collection.Add(items.ToArray());
    /// <summary>
    /// Adds HTML that is written as it is.
    /// </summary>
    public static void AhAdd(this IList<ISimpleControl> controls, params object?[]? content) => controls.Add(content);
    public static void AddLiteral(this IList<ISimpleControl> controls, string? html) => controls.Add(new LiteralHtml(html));

    /// <summary>
    /// Makes the link open its page as a modal page: the dialog script reads the data attributes
    /// (reload or update the page beneath when it closes, or go to a URL; open at once); without
    /// that script the link simply goes to the page.
    /// </summary>
    public static T ToModalLink<T>(this T link, bool refreshOnClose = false, bool autoOpen = false) where T : Element
    {
        link.Attributes["data-modal"] = "true";
        if (refreshOnClose)
            link.Attributes["data-modal-refresh"] = "true";
        if (autoOpen)
            link.Attributes["data-modal-autoopen"] = "true";
        return link;
    }
    public static T ToModalLink<T>(this T link, SimplePageControl updateOnClose) where T : Element
    {
        updateOnClose.IsIdRequired = true;
        link.Attributes["data-modal-update"] = updateOnClose.ID;
        return link.ToModalLink();
    }
    public static T ToModalLink<T>(this T link, PartialRenderDirective updateOnClose) where T : Element
    {
        foreach (var control in updateOnClose.Controls)
            control.IsIdRequired = true;
        link.Attributes["data-modal-update"] = string.Join(" ", updateOnClose.Controls.Select(c => c.ID));
        return link.ToModalLink();
    }
    public static T ToModalLink<T>(this T link, string redirectOnClose) where T : Element
    {
        link.Attributes["data-modal-redirect"] = redirectOnClose;
        return link.ToModalLink();
    }
    /// <summary>
    /// The items with a new separator control between each two.
    /// </summary>
    public static SimplePageControl Interleave<T>(IEnumerable<T> items, Func<ISimpleControl> separator) where T : ISimpleControl
    {
        var result = new SimplePageControl();
        foreach (var item in items)
        {
            if (result.Controls.Count > 0)
                result.Controls.Add(separator());
            result.Controls.Add(item);
        }
        return result;
    }
    /// <summary>
    /// Runs <paramref name="configure"/> on the control and returns it.
    /// </summary>
    public static T With<T>(this T control, Action<T> configure) where T : ISimpleControl
    {
        configure(control);
        return control;
    }
    public static T Apply<T>(this T control, Action<T> configure) where T : ISimpleControl => control.With(configure);
    /// <summary>
    /// The condition that shows a Hideable while the checkbox is checked.
    /// </summary>
    public static Hideable.Condition ShowIfChecked(this AhCheckboxInput checkbox) => Hideable.ShowIfChecked(checkbox);
    public static T AddCssClasses<T>(this T element, params string[] classNames) where T : Element
    {
        element.Classes.AddRange(classNames);
        return element;
    }
    public static T Red<T>(this T button) where T : ButtonLinks.ButtonLink
    {
        button.Color = ButtonLinks.ButtonColor.Red;
        return button;
    }
    /// <summary>
    /// Adds a CSS class to the element.
    /// </summary>
    public static T WithClass<T>(this T element, string className) where T : Element
    {
        element.Classes.Add(className);
        return element;
    }
}

/// <summary>
/// The controls of a page to render again (each in place, by its ID) when a modal page closes.
/// </summary>
public sealed class PartialRenderDirective(params SimplePageControl[] controls)
{
    public IReadOnlyList<SimplePageControl> Controls { get; } = controls;
    public bool HasTargets => this.Controls.Count > 0;
    public IEnumerable<string?> GetTargetIds() => this.Controls.Select(c => c.ID);
}

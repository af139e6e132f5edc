/*
 * Adds fluent helpers that attach a permission check to a web element. The check runs each time
 * the element raises AttributeMunge, not when the helper is called. If the current user cannot
 * perform the task, the link attributes are cleared and the element may be hidden.
 */
using Privobex.Security;

namespace Privobex.Web.Controls;

public static class SecuredLinkWrapperExtensions
{
    public static TElement ToSecuredLink<TElement>(this TElement element, ProGetSecuredTask securedTask, int? feedId = null, bool visible = true) where TElement : Element => element.ToSecuredLink(new ScopedTask(securedTask, feedId), visible);
    public static TElement ToSecuredLink<TElement>(this TElement element, ScopedTask task, bool visible) where TElement : Element
    {
        element.AttributeMunge += (_, args) =>
        {
            if (!UserContext.Current.CanPerformTask(ref task))
            {
                args.Attributes["onclick"] = null;
                args.Attributes["href"] = null;
                // When visible is true the element keeps its current visibility, and when it is
                // false the element is hidden.
                element.Visible = visible && element.Visible;
            }
        };
        return element;
    }
}

using Privobex.Security;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls;

public static class SecuredLinkWrapperExtensions
{
    /// <summary>
    /// Sets the onclick/href attributes of the passed <see cref="T:Privobex.Web.Controls.Element" /> to null when the current user cannot perform the task.
    /// </summary>
    /// <param name="element">Element.</param>
    /// <param name="securedTask">Secured task.</param>
    /// <param name="feedId">Feed identifier.</param>
    /// <param name="visible">Visible.</param>
    public static TElement ToSecuredLink<TElement>(
      this TElement element,
      ProGetSecuredTask securedTask,
      int? feedId = null,
      bool visible = true)
      where TElement : Element
    {
      return element.ToSecuredLink(new ScopedTask(securedTask, feedId), visible);
    }

    public static TElement ToSecuredLink<TElement>(
      this TElement element,
      ScopedTask task,
      bool visible)
      where TElement : Element
    {
      element.AttributeMunge += (sender, args) =>
      {
        if (UserContext.Current.CanPerformTask(ref task))
          return;
        args.Attributes["onclick"] = (string) null;
        args.Attributes["href"] = (string) null;
        element.Visible = visible && element.Visible;
      };
      return element;
    }
}

/*
 * Writes a bullet followed by a label for the current user. It prefers the directory display name,
 * with the login name as a tooltip, then falls back to the login name alone, then to a
 * not-logged-in note. The constructor is private, so the control is used through the shared
 * Instance.
 */
using System.Web;
using Privobex.Documentation;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class CurrentUserControl : ISimpleControl
{
    private CurrentUserControl()
    {        
    }

    public void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
    {
        writer.Write("&nbsp;&bull; ");
        var userName = AhHttpContext.Current.User?.Identity?.Name;
        // When the ProGetUserInfo request item is absent, both display name values are null and
        // the login name is used.
        var   displayName = (Privobex.Extensibility.UserDirectories.IUserDirectoryUser)AhHttpContext.Current.Items["ProGetUserInfo"];
        var displayNameWait = displayName?.DisplayName;
        if (!string.IsNullOrEmpty(displayNameWait))
        {
            // The login name is attribute-encoded for the title, and the display name is
            // HTML-encoded for the text.
            writer.Write($"<span title=\"ID: {HttpUtility.HtmlAttributeEncode(userName)}\">{HttpUtility.HtmlEncode(displayNameWait)}</span>");
        }
        else if (!string.IsNullOrEmpty(userName))
        {
            writer.Write("Logged in as: " + HttpUtility.HtmlEncode(userName));
        }
        else
        {
            writer.Write("Not logged in");
        }
    }

    public static readonly CurrentUserControl Instance = new();
}

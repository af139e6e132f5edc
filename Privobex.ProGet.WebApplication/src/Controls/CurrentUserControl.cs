/*
 * Writes a bullet separator followed by the current user's name. The identity comes from the
 * request, and the user-directory record comes from the request's items.
 */
using System.Net.Http.Json;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

internal sealed class CurrentUserControl : ISimpleControl
{
    /// <summary>
    /// One shared instance; the constructor is private and the control keeps no state of its own.
    /// </summary>
    public static readonly CurrentUserControl Instance = new();

    private CurrentUserControl()
    {
    }

    public void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.Write("&nbsp;&bull; ");

        var userId = AhHttpContext.Current.User?.Identity?.Name;
        var displayName = ((IUserDirectoryUser)AhHttpContext.Current.Items["ProGetUserInfo"])?.DisplayName;

        // A display name is shown first, with the ID as its tooltip; otherwise the ID is shown
        // alone, otherwise "Not logged in". All user values are HTML-encoded.
        if (!string.IsNullOrEmpty(displayName))
        {
            writer.Write($"<span title=\"ID: {HttpUtility.HtmlAttributeEncode(userId)}\">{HttpUtility.HtmlEncode(displayName)}</span>");
        }
        else if (!string.IsNullOrEmpty(userId))
        {
            writer.Write("Logged in as: " + HttpUtility.HtmlEncode(userId));
        }
        else
        {
            writer.Write("Not logged in");
        }
    }
}

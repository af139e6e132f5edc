using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls;

/// <summary>
/// Emits br html tag.
/// </summary>
public class Br : Element
{
    /// <summary>
    /// Creates new control.
    /// </summary>
    public Br() : base("br")
    {
    }
}

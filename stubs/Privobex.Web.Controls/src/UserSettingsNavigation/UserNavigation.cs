// Stand-in for the maker's web framework: the menus at the right of the page header (the
// administration and account dropdowns).
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.UserSettingsNavigation;

/// <summary>
/// A control that can stand in the header's user menus.
/// </summary>
public interface IUserNavigationControlsChildControl : ISimpleControl
{
}

public enum NavigationDropdownType
{
    Admin,
    Account
}

/// <summary>
/// The header's user menus, as a list with one item per menu.
/// </summary>
public sealed class UserNavigationControls : Ul
{
    public UserNavigationControls(IUserNavigationControlsChildControl[] children)
        : base(children)
    {
        this.Classes.Add("user-navigation");
    }
}

/// <summary>
/// A menu: a link named after its type that opens the list of its items.
/// </summary>
public sealed class NavigationDropdown : Li, IUserNavigationControlsChildControl
{
    public NavigationDropdown(NavigationDropdownType type, Li[] items)
        : base(new A("#", type.ToString()) { Classes = { "dropdown-toggle" } }, new Ul(items) { Classes = { "dropdown-menu" } })
    {
        this.Classes.Add("dropdown");
        this.Classes.Add(type.ToString().ToLowerInvariant());
    }
}

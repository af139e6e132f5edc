/*
 * Renders a ul styled as a pick list, with item-pick-list placed first among its classes. Its
 * child collection is typed to PickListItem2, and Items gives a typed view over the same controls.
 */
using System.Collections.Generic;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout;

/// <summary>
/// A list of <see cref="PickListItem2"/> items.
/// </summary>
public class PickList2 : Ul
{
    public PickList2()
    {
        this.Classes.Insert(0, "item-pick-list");
    }
    public PickList2(IEnumerable<PickListItem2> listItems) : base(listItems)
    {
        this.Classes.Insert(0, "item-pick-list");
    }

    public TypedAccessor<PickListItem2> Items => new(this.Controls);

    protected override SimpleControlCollection CreateControlCollection() => new SimpleControlCollection<PickListItem2>(this);
}

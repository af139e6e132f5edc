using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;

/// <summary>
/// A tile that can be placed in a <see cref="LinkBoxCollection"/>.
/// </summary>
public interface ILinkBoxItem : ISimpleControl
{
}

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    /// <summary>
    /// The fill color of an <see cref="InlineStorageBar"/>; Dynamic leaves it to the stylesheet.
    /// </summary>
    public enum InlineStatusBarColor
    {
        Dynamic,
        Blue,
        Gray,
        Grey = Gray
    }
}

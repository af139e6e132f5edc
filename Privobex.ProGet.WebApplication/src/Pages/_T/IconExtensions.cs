using Privobex.Icons;
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Pages._T
{
    internal static class IconExtensions
    {
        /// <summary>
        /// Sets both the alternate text and the tooltip so the meaning shows on hover; icons are
        /// always 16x16.
        /// </summary>
        public static IconImage Img(this Icon icon, string alt)
        {
            return new IconImage { Icon = icon, IconDimensions = IconDimensions.d16x16, AlternateText = alt, ToolTip = alt };
        }
    }
}

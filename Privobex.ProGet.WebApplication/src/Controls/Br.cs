/*
 * Renders an HTML br line-break element with no content.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class Br : Element
    {
        public Br() : base("br")
        {
        }
    }
}

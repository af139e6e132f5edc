/*
 * Enumerates six status values, from success through pending and loading to failure.
 */
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Controls
{
    public enum StatusType
    {
        Success,
        NotApplicable,
        Pending,
        Loading,
        Warning,
        Failed
    }
}

/*
 * Declares a two-member enum with explicit numbers, License as 0 and Feed as 1, so reordering the
 * members would not change either value.
 */
using System.Data.SqlClient;
using Privobex.ProGet.Licensing;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

public enum LicensePageSourceEnum
{
    License = 0,
    Feed = 1
}

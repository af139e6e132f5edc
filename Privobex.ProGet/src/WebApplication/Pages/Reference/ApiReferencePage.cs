/*
 * Builds a page for system managers that lists the database's stored procedures with their inputs
 * and outputs. It reads procedure metadata from a __GetStoredProcInfo call and drops rows flagged
 * internal. For each remaining procedure it looks up a public static method of the same name on DB
 * by reflection to list its parameters. Each procedure yields two table rows: a full-width heading
 * with an anchor and description, then its inputs and outputs.
 */
using System.Linq;
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers.Api;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;

namespace Privobex.ProGet.WebApplication.Pages.Reference;

[CanonicalUrl("/reference/api")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSystem)]
internal sealed class ApiReferencePage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ApiReferencePage>();
    }

    protected override void CreateChildControls()
    {
        var table = new AhTable(
            new AhTableHeaderRow("", "Input", "Output")
        );

        // Comparing with != true keeps rows whose flag is false or null.
        foreach ( var proc in DB_BuildMaster.GetStoredProcInfo().Where( dr => dr.Internal_Indicator != true ) )
        {
            // Nullable types are shown by their underlying type, so an int? parameter named feedId
            // renders as feedId (Int32); when DB has no such method, parameters is null and the
            // cell reads none.
            var parameters = typeof(DB).GetMethod( proc.StoredProc_Name, BindingFlags.Public | BindingFlags.Static )?.GetParameters()
                ?.Select( arg => $"{arg.Name} ({( Nullable.GetUnderlyingType( arg.ParameterType ) ?? arg.ParameterType ).Name})" );

            table.AddRow(
                new AhTableRow(
                    new AhTableCell( new LiteralHtml( $"<a name=\"{proc.StoredProc_Name}\"></a><b>{proc.StoredProc_Name}</b>" + $"<br />{proc.Description_Text}" ) )
                    {
                        ColumnSpan = 3
                    }
                )
            );

            // Output column precedence: listed property names come first, with commas spaced so
            // a,b becomes a, b; otherwise a DataRow, DataTable or DataSet return shows the type
            // with its table names; anything else reads none.
            table.AddRow(
                new AhTableRow(
                    " ",
                    new LiteralHtml( parameters == null ? "<em>none</em>" : string.Join( "<br />", parameters ) ),
                    new LiteralHtml(
                        string.IsNullOrEmpty( proc.OutputPropertyNames_Csv )
                            ? proc.ReturnType_Name is "DataRow" or "DataTable" or "DataSet"
                                ? $"{proc.ReturnType_Name} ({proc.DataTableNames_Csv?.Replace( ",", ", " )})"
                                : "<em>none</em>"
                            : string.Join( "<br />", proc.OutputPropertyNames_Csv.Replace( ",", ", " ) )
                    )
                )
            );
        }

        this.MainContent.Add(
            new Banner( "ProGet API Reference" ),
            new ContentContainer( table )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private sealed class DB_BuildMaster : ProGetDatabaseContext
    {
        private DB_BuildMaster()
            : base( false )
        {
        }

        /// <summary>
        /// Runs the procedure on a new context and maps each result row to a StoredProcInfo.
        /// </summary>
        public static IEnumerable<StoredProcInfo> GetStoredProcInfo()
        {
            return Privobex.Data.StrongDataReader.Read<StoredProcInfo>(
                new DB_BuildMaster().Execute( "__GetStoredProcInfo" )
            );
        }
    }
}

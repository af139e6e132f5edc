/*
 * A page that lists the non-internal stored procedures the database reports. Each procedure gets a
 * heading row with its name and description, then a row with its inputs and outputs. Inputs come
 * from reflecting a public static method on DB with the procedure's exact name, while outputs come
 * from the procedure's metadata. The nested context class runs the metadata procedure and reads
 * its rows as StoredProcInfo records.
 */
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.ProGet.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Reference;

[PageFree.CanonicalUrl("/reference/api")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ApiReferencePage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<ApiReferencePage>();

    protected override void CreateChildControls()
    {
        var tblStoredProcInfos = new AhTable(
            new AhTableHeaderRow("", "Input", "Output")
        );
        foreach (var sp in BuildMaster_GetStoredProcInfo.Execute().Where(dr => !dr.Internal_Indicator))
        {
            var method = typeof(DB).GetMethod(sp.StoredProc_Name, BindingFlags.Static | BindingFlags.Public);
            // Nullable parameter types show their underlying name, so an int? argument named id
            // reads as 'id (Int32)'. When no method on DB matches, parameters is null and the cell
            // says none.
            var parameters = method?.GetParameters()?.Select(arg => arg.Name + " (" + (Nullable.GetUnderlyingType(arg.ParameterType) ?? arg.ParameterType).Name + ")");
            tblStoredProcInfos.AddRow(
                new AhTableRow(
                    new AhTableCell(
                        new LiteralHtml($"""<a name="{sp.StoredProc_Name}"></a><b>{sp.StoredProc_Name}</b>""" + $"""<br />{sp.Description_Text}""")
                    )
                    {
                        ColumnSpan = 3
                    }
                )
            );
            tblStoredProcInfos.AddRow(
                new AhTableRow(
                    " ",
                    new LiteralHtml(parameters == null ? "<em>none</em>" : string.Join("<br />", parameters)),
                    new LiteralHtml(!string.IsNullOrEmpty(sp.OutputPropertyNames_Csv) ? string.Join("<br />", [sp.OutputPropertyNames_Csv.Replace(",", ", ")])
                        : sp.ReturnType_Name is "DataRow" or "DataTable" or "DataSet" ? sp.ReturnType_Name + " (" + sp.DataTableNames_Csv?.Replace(",", ", ") + ")"
                        : "<em>none</em>")
                )
            );
        }
        
        AhControls.Add(
            MainContent,
            new Banner("ProGet API Reference"),
            new ContentContainer(
                tblStoredProcInfos
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private sealed class BuildMaster_GetStoredProcInfo : ProGetDatabaseContext
    {
        private BuildMaster_GetStoredProcInfo()
            : base(false)
        {
        }
        public static IEnumerable<StoredProcInfo> Execute()
        {
            var reader = new BuildMaster_GetStoredProcInfo().Execute(
                "__GetStoredProcInfo",
                [],
                Privobex.Data.DatabaseCommandReturnType.ReaderDoubleCloser
            );

            return Privobex.Data.StrongDataReader.Read<StoredProcInfo>(reader);
        }
    }
}

/*
 * Holds one row of procedure metadata. Internal_Indicator excludes procedures from the API, and
 * OutputPropertyNames_Csv names the output parameters.
 */
using Privobex.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api
{
    internal sealed class StoredProcInfo
    {
        public string StoredProc_Name { get; set; }
        public YNIndicator Internal_Indicator { get; set; }
        public string ReturnType_Name { get; set; }
        public string DataTableNames_Csv { get; set; }
        public string OutputPropertyNames_Csv { get; set; }
        public string Description_Text { get; set; }
        public string Remarks_Text { get; set; }
    }
}

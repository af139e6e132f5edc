/*
 * Serves a JSON API under /api/json that exposes stored procedures. ProcessRequest turns any
 * uncaught exception into a 500 response. ProcessRequestInternal checks that an API key is
 * configured and takes the method name from the path. It collects arguments from the query string
 * for GET or from a flat JSON object for POST, then checks the API_Key argument. InvokeAPIMethod
 * reads the procedure's metadata through __GetStoredProcInfo and rejects internal procedures. It
 * then binds the arguments to the matching StoredProcs method by parameter name, runs the
 * procedure in the way ReturnType_Name selects, and writes the JSON by hand. A path with no method
 * name gets an HTML reference built from the same metadata.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Collections.Generic;

using Privobex.Data;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;
using Privobex.Web.PageFree;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Routes every path under RootPath to this handler; the atomic group matches the rest of the
    /// path.
    /// </summary>
    [RegexUrl(RootPath, @"(?>.*)")]
    internal sealed class JsonApiHandler : IHttpHandler
    {
        private const string RootPath = "/api/json";

        bool IHttpHandler.IsReusable
        {
            // The handler can be reused across requests because it holds no instance state; every
            // other member is static.
            get { return true; }
        }
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            try
            {
                ProcessRequestInternal(context);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Thread aborts are rethrown rather than turned into a 500 response.
                throw;
            }
            catch (Exception ex)
            {
                // Any other uncaught exception becomes a 500 response with the exception message
                // as its body.
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                context.Response.Write(ex.Message);
            }
        }

        /// <summary>
        /// Matches one flat object only. Each pair adds one capture to the key group and one to the
        /// value group. A value may be a single- or double-quoted string with backslash-escaped
        /// quotes, unsigned digits, null, true or false. Nested objects, arrays, negative numbers
        /// and decimals do not match.
        /// </summary>
        private static readonly Regex JsonRegex = new Regex(@"\s*{\s*((?>(?<key>[^:]+):\s*(?<value>('(\\'|[^'])*')|((""(\\""|[^""])*"")|\d+|null|true|false)\s*),?\s*))+}\s*", RegexOptions.Compiled |  RegexOptions.Singleline);
        private static void ProcessRequestInternal(HttpContext context)
        {
            // With no key configured, every request is refused, including the help page.
            string apiKey = ProGetConfig.ApiKey;
            if (string.IsNullOrEmpty(apiKey))
            {
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.Forbidden;
                context.Response.Write("The ProGet API is not enabled.");
                return;
            }

            // The method name is the first path segment after /api/json/. For example,
            // /api/json/Foo_Bar/x gives "Foo_Bar". With no segment, the help page is shown.
            var match = Regex.Match(context.Request.Url.AbsolutePath, @"^/api/json/(?<m>[^/]+)");
            if (!match.Groups["m"].Success)
            {
                DisplayHelp(null, context);
                return;
            }

            var args = new Dictionary<string, object>();
            if (context.Request.HttpMethod == "GET")
            {
                for (int i = 0; i < context.Request.QueryString.Count; i++)
                {
                    // Query-string values are added as strings; InvokeAPIMethod converts them to
                    // the parameter types later.
                    args.Add(context.Request.QueryString.GetKey(i), context.Request.QueryString[i]);
                }
            }
            else if (context.Request.HttpMethod == "POST")
            {
                try
                {
                    // Parse errors become a 400 response. This includes a duplicate key, because
                    // Dictionary.Add throws ArgumentException.
                    args = ParseSimpleJson(new StreamReader(context.Request.InputStream).ReadToEnd());
                }
                catch (ArgumentException ex)
                {
                    context.Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    context.Response.Write(ex.Message);
                    return;
                }
            }
            else
            {
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                context.Response.Write("The ProGet API only supports GET and POST.");
                return;
            }

            object value;
            // The key is compared with ordinal Equals, so case matters. A missing or null API_Key
            // becomes "" and is rejected, because the configured key is non-empty.
            args.TryGetValue("API_Key", out value);
            if (!apiKey.Equals((value ?? "").ToString()))
            {
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.Forbidden;
                context.Response.Write("Invalid API key.");
                return;
            }

            context.Response.ContentType = "text/plain";
            InvokeAPIMethod(match.Groups["m"].Value, args, context.Response);
        }
        private static void InvokeAPIMethod(string storedProcName, Dictionary<string, object> args, HttpResponse response)
        {
            var d = new ProGet_GetStoredProcInfo(storedProcName);
            var proc = d.ExecuteDataRow();
            // Only procedures whose Internal_Indicator is exactly "N" can be called. Unknown and
            // internal procedures get the same 404 message.
            if (proc == null || proc["Internal_Indicator"].ToString() != "N")
            {
                response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                response.Write(string.Format("API method {0} not found.", storedProcName));
                return;
            }

            // A StoredProcs public static method with the same name as the procedure is expected
            // to exist.
            var method = typeof(StoredProcs).GetMethod(storedProcName, BindingFlags.Static | BindingFlags.Public);
            var parameterInfos = method.GetParameters();

            // Arguments are matched to parameters by exact, case-sensitive name. Parameters with
            // no matching argument, or with a null value, are passed as null.
            object[] arguments = new object[parameterInfos.Length];
            for (int i = 0; i < parameterInfos.Length; i++)
            {
                object value;
                args.TryGetValue(parameterInfos[i].Name, out value);
                if (value != null)
                {
                    // Values that already fit are passed through; for example, an int from JSON
                    // fits an int? parameter. Anything else is converted to the underlying type,
                    // so the query-string text "42" becomes 42 for an int? parameter. If
                    // conversion fails, the response is a 400.
                    if (parameterInfos[i].ParameterType.IsAssignableFrom(value.GetType()))
                    {
                        arguments[i] = value;
                    }
                    else
                    {
                        try
                        {
                            arguments[i] = Convert.ChangeType(value, Nullable.GetUnderlyingType(parameterInfos[i].ParameterType) ?? parameterInfos[i].ParameterType);
                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            throw;
                        }
                        catch
                        {
                            response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                            response.Write(string.Format("Invalid argument: {0} = {1}", parameterInfos[i].Name, value));
                            return;
                        }
                    }
                }
            }

            // Invoke only builds the procedure wrapper; the procedure runs below, in the way the
            // return type selects.
            var sproc = (WrappedStoredProcedure<ProGetDataFactory>)method.Invoke(null, arguments);

            var returnType = proc["ReturnType_Name"].ToString();
            try
            {
                if (returnType == "DataSet")
                {
                    // Table names come from the metadata's CSV field. The output is one object
                    // whose keys are table names and whose values are arrays of rows.
                    var tableNames = proc["DataTableNames_Csv"].ToString().Split(',');
                    var ds = sproc.ExecuteDataSet(tableNames);
                    response.Output.WriteLine('{');
                    for (int i = 0; i < ds.Tables.Count; i++)
                    {
                        response.Output.WriteLine(@"""{0}"": ", ds.Tables[i].TableName);
                        WriteDataTable(ds.Tables[i], response.Output);
                        if (i < (ds.Tables.Count - 1))
                            response.Output.Write(',');
                        response.Output.WriteLine();
                    }
                    response.Output.Write('}');
                }
                else if (returnType == "DataTable")
                {
                    var table = sproc.ExecuteDataTable();
                    WriteDataTable(table, response.Output);
                }
                else if (returnType == "DataRow")
                {
                    // Only the first row is written, or the literal null when no rows come back.
                    var table = sproc.ExecuteDataTable();
                    if (table.Rows.Count == 0)
                    {
                        response.Write("null");
                    }
                    else
                    {
                        WriteDataRow(table.Rows[0], table.Columns, response.Output);
                    }
                }
                else
                {
                    // Any other return type runs the procedure and writes an empty body.
                    sproc.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                // SQL errors become 400 responses; other exceptions go up to ProcessRequest and
                // become 500 responses.
                response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                response.Write(ex.Message);
            }
        }
        /// <summary>
        /// Writes an array with one row object per line and commas between rows.
        /// </summary>
        private static void WriteDataTable(DataTable table, TextWriter writer)
        {
            writer.WriteLine('[');
            for (int i = 0; i < table.Rows.Count; i++)
            {
                WriteDataRow(table.Rows[i], table.Columns, writer);
                if (i < (table.Rows.Count - 1))
                    writer.Write(',');
                writer.WriteLine();
            }
            writer.Write(']');
        }
        /// <summary>
        /// Columns whose value is null or DBNull are left out of the object rather than written as
        /// null. Other values are serialized through JavaScript.ToJson.
        /// </summary>
        private static void WriteDataRow(DataRow row, DataColumnCollection columns, TextWriter writer)
        {
            var values = new List<string>(columns.Count);
            for(int j = 0; j < columns.Count; j++)
            {
                if (row[j] != null && !Convert.IsDBNull(row[j]))
                {
                    values.Add(string.Format("\"{0}\": {1}", columns[j].ColumnName, JavaScript.ToJson(row[j])));
                }
            }

            writer.Write("{ ");
            writer.Write(string.Join(", ", values.ToArray()));
            writer.Write('}');
        }

        private static Dictionary<string, object> ParseSimpleJson(string jsonText)
        {
            // Key and value captures line up by index, because every pair adds exactly one of
            // each.
            var jsonMatch = JsonRegex.Match(jsonText);
            if (!jsonMatch.Success)
                throw new ArgumentException("Invalid JSON.");
            var keyGroup = jsonMatch.Groups["key"];
            var valueGroup = jsonMatch.Groups["value"];
            var args = new Dictionary<string, object>();
            for (int i = 0; i < keyGroup.Captures.Count; i++)
            {
                // Surrounding quotes are trimmed from keys, so 'Id', "Id" and Id all give Id.
                string key = keyGroup.Captures[i].Value.Trim().Trim('\'', '"');
                string valueText = valueGroup.Captures[i].Value.Trim();
                if (valueText.StartsWith("'") || valueText.StartsWith("\""))
                {
                    // Only the outer quotes are removed; escape sequences stay as written, so
                    // 'it\'s' gives it\'s.
                    args.Add(key, valueText.Substring(1, valueText.Length - 2));
                }
                else if (valueText == "null")
                {
                    args.Add(key, null);
                }
                else if (valueText == "true")
                {
                    args.Add(key, true);
                }
                else if (valueText == "false")
                {
                    args.Add(key, false);
                }
                else
                {
                    int num;
                    // Numbers must fit in an int. For example, 3000000000 matches the pattern but
                    // fails here, and the request gets a 400 response.
                    if (!int.TryParse(valueText, out num))
                        throw new ArgumentException("Invalid JSON.");
                    args.Add(key, num);
                }
            }

            return args;
        }

        /// <summary>
        /// Asks for procedure information with the given name, which is null when called from
        /// ProcessRequestInternal. It writes head and body elements directly and lists only rows
        /// marked non-internal.
        /// </summary>
        private static void DisplayHelp(string storedProcName, HttpContext context)
        {
            context.Response.ContentType = "text/html";
            var writer = new HtmlTextWriter(context.Response.Output);
            WrappedStoredProcedure d = new ProGet_GetStoredProcInfo(storedProcName);
            var table = d.ExecuteDataTable();
            writer.RenderBeginTag(HtmlTextWriterTag.Head);
                writer.RenderBeginTag(HtmlTextWriterTag.Title);
                    writer.WriteEncodedText("ProGet JSON API Reference");
                writer.RenderEndTag();
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
                writer.RenderBeginTag(HtmlTextWriterTag.Style);
                    writer.WriteLine(".dataType { color: blue; font-family: Consolas, \"Courier New\"; }");
                    writer.WriteLine(".code { font-family: Consolas, \"Courier New\"; }");
                writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Body);
                writer.RenderBeginTag(HtmlTextWriterTag.H1);
                    writer.WriteEncodedText("ProGet JSON API Reference");
                writer.RenderEndTag();

                foreach (var row in table.Rows.Cast<DataRow>().Where(r => r["Internal_Indicator"].ToString() == "N"))
                {
                    WriteMethodInfo(writer, row);
                    writer.Write("<hr/>");
                }

            writer.RenderEndTag();
        }
        /// <summary>
        /// Writes one procedure's entry: its name, its description, and its parameter names and
        /// types read by reflection from StoredProcs, with nullable types shown as their underlying
        /// type. The return type and any remarks follow.
        /// </summary>
        private static void WriteMethodInfo(HtmlTextWriter writer, DataRow storedProcRow)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.H2);
            writer.WriteEncodedText(storedProcRow["StoredProc_Name"].ToString());
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.P);
            writer.WriteEncodedText(storedProcRow["Description_Text"].ToString());
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.P);
                writer.RenderBeginTag(HtmlTextWriterTag.Em);
                writer.WriteEncodedText("Arguments:");
                writer.RenderEndTag();

                writer.RenderBeginTag(HtmlTextWriterTag.Ul);
                var parameters = typeof(StoredProcs).GetMethod(storedProcRow["StoredProc_Name"].ToString(), BindingFlags.Static | BindingFlags.Public).GetParameters();
                if (parameters.Length > 0)
                {
                    foreach (var param in parameters)
                    {
                        writer.RenderBeginTag(HtmlTextWriterTag.Li);
                        writer.Write(@"<span class=""code""><span class=""dataType"">{0}</span> {1}</span>", HttpUtility.HtmlEncode((Nullable.GetUnderlyingType(param.ParameterType) ?? param.ParameterType).Name), HttpUtility.HtmlEncode(param.Name));
                        writer.RenderEndTag();
                    }
                }
                else
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Li);
                    writer.WriteEncodedText("None");
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            
            writer.RenderBeginTag(HtmlTextWriterTag.P);
                writer.RenderBeginTag(HtmlTextWriterTag.Em);
                writer.WriteEncodedText("Returns: ");
                writer.RenderEndTag();
            writer.Write(@"<span class=""dataType"">{0}</span>", storedProcRow["ReturnType_Name"]);
            writer.RenderEndTag();

            var remarks = storedProcRow["Remarks_Text"].ToString().Trim();
            if (!string.IsNullOrEmpty(remarks))
            {
                writer.RenderBeginTag(HtmlTextWriterTag.P);
                    writer.RenderBeginTag(HtmlTextWriterTag.Em);
                    writer.WriteEncodedText("Remarks:");
                    writer.RenderEndTag();

                    writer.RenderBeginTag(HtmlTextWriterTag.P);
                    bool isFirst = true, isPreOpen = false;
                    // Lines starting with a tab go into pre blocks with the tab removed, and
                    // consecutive tab lines are joined by newlines. Other lines are joined with br
                    // tags. isFirst is reset at each switch so that no block starts with a
                    // separator. For example, "Use:\n\tFoo(1)\n\tFoo(2)\nDone" gives "Use:", then
                    // a pre block holding two lines, then "Done".
                    foreach (string line in System.Text.RegularExpressions.Regex.Split(remarks, @"\r?\n"))
                    {
                        if (line.StartsWith("\t"))
                        {
                            if (!isPreOpen)
                            {
                                writer.Write(@"<pre class=""code"">");
                                isPreOpen = true;
                                isFirst = true;
                            }
                            if (!isFirst)
                                writer.Write(Environment.NewLine);
                            writer.Write(HttpUtility.HtmlEncode(line.Substring(1)));
                        }
                        else
                        {
                            if (isPreOpen)
                            {
                                writer.Write("</pre>");
                                isPreOpen = false;
                                isFirst = true;
                            }
                            if (!isFirst)
                                writer.Write("<br/>");
                            writer.WriteEncodedText(line);
                        }

                        isFirst = false;
                    }
                    if (isPreOpen)
                        writer.Write("</pre>");

                    writer.RenderEndTag();
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Wraps the __GetStoredProcInfo procedure, which takes one name parameter of up to 128
        /// characters.
        /// </summary>
        private sealed class ProGet_GetStoredProcInfo : WrappedStoredProcedure<ProGetDataFactory>
        {
            public ProGet_GetStoredProcInfo(string StoredProc_Name)
            {
                this.AddParam("@StoredProc_Name", System.Data.DbType.String, 128, System.Data.ParameterDirection.Input, StoredProc_Name);
            }
            protected override string ProcedureName { get { return "__GetStoredProcInfo"; } }
        }
    }
}

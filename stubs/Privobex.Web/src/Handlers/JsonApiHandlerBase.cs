// Stand-in for the maker's web framework: API keys, and the native API, which calls the
// application's public stored procedures by name (/api/json/<name>) and answers with JSON.
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Privobex.Serialization;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// A stored API key, as the native API sees it.
    /// </summary>
    public interface IApiKeyData
    {
        int ApiKey_Id { get; }
        string? ApiKey_Text { get; }
        string? ApiKey_Description { get; }
        /// <summary>
        /// The key's settings (an <see cref="ApiKey"/>) as persisted-object XML.
        /// </summary>
        string? ApiKey_Configuration { get; }
    }

    /// <summary>
    /// The settings of an API key: the user it acts as, and the APIs it may call.
    /// </summary>
    public abstract class ApiKey
    {
        [Persistent]
        public string? ImpersonateUser { get; set; }
        [Persistent]
        public bool AllowNativeApi { get; set; }
        [Persistent]
        public bool AllowDockerBlobReaderApi { get; set; }
    }
}

namespace Privobex.Web.Handlers.Api
{
    /// <summary>
    /// The native API. The last path segment names the stored procedure; its arguments are taken
    /// by parameter name from the query string (GET), a JSON object or a form (POST). The API key
    /// comes from the X-ApiKey (or X-ProGet-ApiKey) header or the API_Key (or key) argument and
    /// must allow the native API. Procedures marked internal, and names that are not stored
    /// procedures, are answered with 404; a procedure is called through the public static method
    /// of the same name on the type that declares the outputs type (see
    /// <see cref="NativeApiData"/>), and its result is written as JSON. Each call with a valid key
    /// is logged through LogRequestAsync.
    /// </summary>
    public abstract class JsonApiHandlerBase : IHttpAsyncHandler
    {
        protected abstract bool TryGetApiKey(string name, out IApiKeyData? key);
        protected abstract Task LogRequestAsync(LogRequestInput request);
        protected abstract NativeApiData GetNativeApiData();

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var args = await ReadArgumentsAsync(request).ConfigureAwait(false);
                var keyText = request.Headers["X-ApiKey"] ?? request.Headers["X-ProGet-ApiKey"] ?? (args.GetValueOrDefault("API_Key") ?? args.GetValueOrDefault("key"))?.ToString();
                if (string.IsNullOrEmpty(keyText) || !this.TryGetApiKey(keyText, out var key) || key == null)
                    throw new HttpException(403, "Invalid API key.");
                if (Persistence.DeserializeFromPersistedObjectXml(key.ApiKey_Configuration) is not ApiKey { AllowNativeApi: true })
                    throw new HttpException(403, "The API key does not permit access to the native API.");

                var date = DateTimeOffset.Now;
                try
                {
                    var result = await InvokeAsync(this.GetNativeApiData(), request.Path.TrimEnd('/').Split('/')[^1], args).ConfigureAwait(false);
                    response.ContentType = "application/json";
                    response.Write(JsonSerializer.Serialize(result));
                }
                catch (HttpException ex)
                {
                    WriteError(response, ex);
                }
                finally
                {
                    await this.LogRequestAsync(new LogRequestInput(date, request.RawUrl, request.HttpMethod, request.UserHostAddress, response.StatusCode)).ConfigureAwait(false);
                }
            }
            catch (HttpException ex)
            {
                WriteError(response, ex);
            }
        }

        private static void WriteError(AhHttpResponse response, HttpException ex)
        {
            response.Clear();
            response.StatusCode = ex.HttpCode;
            response.ContentType = "text/plain";
            response.Write(ex.Message);
        }

        private static async Task<Dictionary<string, object?>> ReadArgumentsAsync(AhHttpRequest request)
        {
            var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (request.HttpMethod == "GET")
            {
                foreach (var name in request.QueryString.AllKeys.OfType<string>())
                    args[name] = request.QueryString[name];
            }
            else if (request.HttpMethod != "POST")
            {
                throw new HttpException(405, "The native API only supports GET and POST.");
            }
            else if (request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
            {
                try
                {
                    using var json = await JsonDocument.ParseAsync(request.InputStream).ConfigureAwait(false);
                    foreach (var p in json.RootElement.EnumerateObject())
                        args[p.Name] = p.Value.ValueKind switch { JsonValueKind.Null => null, JsonValueKind.String => p.Value.GetString(), _ => p.Value.GetRawText() };
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                {
                    throw new HttpException(400, "Invalid JSON.");
                }
            }
            else
            {
                foreach (var name in request.Form.AllKeys.OfType<string>())
                    args[name] = request.Form[name];
            }
            return args;
        }

        private static async Task<object?> InvokeAsync(NativeApiData data, string name, Dictionary<string, object?> args)
        {
            var proc = data.StoredProcs.FirstOrDefault(p => string.Equals(Read(p, "StoredProc_Name"), name, StringComparison.OrdinalIgnoreCase));
            var method = proc == null || Read(proc, "Internal_Indicator") is "Yes" or "Y" or "True" ? null
                : data.OutputsType.DeclaringType?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (method == null)
                throw new HttpException(404, $"API method {name} not found.");

            var parameters = method.GetParameters();
            var values = new object?[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (!args.TryGetValue(p.Name!, out var text) || text == null)
                {
                    values[i] = p.HasDefaultValue ? p.DefaultValue : null;
                    continue;
                }
                var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
                try
                {
                    values[i] = type == typeof(string) ? text
                        : type.IsEnum ? Enum.Parse(type, text.ToString()!, true)
                        : type == typeof(bool) ? bool.Parse(text.ToString()!)
                        : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
                {
                    throw new HttpException(400, $"Invalid argument: {p.Name} = {text}");
                }
            }

            object? result;
            try
            {
                result = method.Invoke(null, values);
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
                }
            }
            catch (TargetInvocationException ex) when (ex.InnerException is DbException db)
            {
                throw new HttpException(400, db.Message);
            }
            return result;
        }

        private static string? Read(object proc, string property) => proc.GetType().GetProperty(property)?.GetValue(proc)?.ToString();
    }

    public sealed record LogRequestInput(DateTimeOffset RequestDate, string RequestUrl, string RequestMethod, string? RequestIpAddress, int ResponseStatusCode);

    /// <summary>
    /// What the native API calls: the stored procedures' methods are on the type that declares
    /// <paramref name="outputsType"/>; each stored procedure's description has a StoredProc_Name
    /// and an Internal_Indicator.
    /// </summary>
    public sealed class NativeApiData(Type outputsType, IEnumerable<object> storedProcs)
    {
        public Type OutputsType { get; } = outputsType;
        public IReadOnlyList<object> StoredProcs { get; } = storedProcs.ToList();
    }
}

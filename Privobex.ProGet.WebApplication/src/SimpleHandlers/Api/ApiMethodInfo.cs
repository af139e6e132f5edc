/*
 * Exposes database stored procedures as callable API methods. On first use it reads procedure
 * metadata from the database, drops those flagged internal, and pairs each with the public static
 * DB method of the same name found by reflection. The resulting case-insensitive name lookup is
 * built once and shared. Invoke maps a name-keyed argument dictionary onto that method's
 * parameters, calls it, and returns its result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodInfo
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so the database query runs once, on first access to
        /// Methods, and its result is shared.
        /// </summary>
        private static System.Lazy<ReadOnlyDictionary<string, ApiMethodInfo>> allMethods = new Lazy<ReadOnlyDictionary<string, ApiMethodInfo>>(GetApiMethods);

        private ApiMethodInfo(StoredProcInfo info)
        {
            this.Description = info.Description_Text;
            this.Remarks = info.Remarks_Text;
            // Stays null when the metadata lists no outputs, in which case no parameter is marked
            // out. For example, "Count,Total" yields two names, which are matched
            // case-insensitively.
            var outParams = info.OutputPropertyNames_Csv?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Each procedure name must match a public static DB method. If none matches, Method is
            // null and building Parameters throws, which fails the whole Methods load.
            this.Method = typeof(DB).GetMethod(info.StoredProc_Name, BindingFlags.Static | BindingFlags.Public);
            this.Parameters = Array.AsReadOnly(this.Method.GetParameters().Select(p => new ApiMethodParameterInfo(p, outParams?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) == true)).ToArray());
        }

        public static ReadOnlyDictionary<string, ApiMethodInfo> Methods => allMethods.Value;
        public string Name => this.Method.Name;
        public string Description { get; }
        public string Remarks { get; }
        public MethodInfo Method { get; }
        /// <summary>
        /// Classified from the reflected return type in this order: void, then IList&lt;T&gt; as
        /// Table, a type nested in DB.Outputs as Set, a type nested in Tables as Row, and anything
        /// else as OutParameter.
        /// </summary>
        public ApiMethodReturnType ReturnType
        {
            get
            {
                var returnType = this.Method.ReturnType;
                if (returnType == typeof(void))
                    return ApiMethodReturnType.Void;
                else if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(IList<>))
                    return ApiMethodReturnType.Table;
                else if (returnType.IsNested && returnType.DeclaringType == typeof(DB.Outputs))
                    return ApiMethodReturnType.Set;
                else if (returnType.IsNested && returnType.DeclaringType == typeof(Privobex.ProGet.Data.Tables))
                    return ApiMethodReturnType.Row;
                else
                    return ApiMethodReturnType.OutParameter;
            }
        }
        public ReadOnlyCollection<ApiMethodParameterInfo> Parameters { get; }

        public object Invoke(IReadOnlyDictionary<string, object> args)
        {
            var methodArgs = this.MapArguments(args);
            try
            {
                return this.Method.Invoke(null, methodArgs);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the procedure's own exception instead of reflection's wrapper.
                throw ex.InnerException;
            }
        }

        private static ReadOnlyDictionary<string, ApiMethodInfo> GetApiMethods()
        {
            // Procedures flagged internal are excluded. ToDictionary throws if two names differ
            // only by case, because the comparer ignores case.
            return new ReadOnlyDictionary<string, ApiMethodInfo>(
                new DbContext().GetStoredProcInfo()
                    .Where(s => s.Internal_Indicator != Privobex.Data.YNIndicator.Yes)
                    .Select(s => new ApiMethodInfo(s))
                    .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase)
                );
        }
        private object[] MapArguments(IReadOnlyDictionary<string, object> args)
        {
            var methodParams = this.Method.GetParameters();
            var mappedParams = new object[methodParams.Length];
            for (int i = 0; i < methodParams.Length; i++)
            {
                var param = methodParams[i];
                object arg;
                // The key lookup uses the args dictionary's own comparer. A missing argument takes
                // the parameter's default, or otherwise null; Method.Invoke turns null into a zero
                // value for a non-nullable value-type parameter.
                if (!args.TryGetValue(param.Name, out arg))
                {
                    if (param.HasDefaultValue)
                        arg = param.DefaultValue;
                    else
                        arg = null;
                }

                mappedParams[i] = arg;
            }

            return mappedParams;
        }

        private sealed class DbContext : ProGetDatabaseContext
        {
            public DbContext() : base(false) { }
            public IEnumerable<StoredProcInfo> GetStoredProcInfo()
            {
                // Runs the __GetStoredProcInfo procedure and reads each result row as a
                // StoredProcInfo.
                return StrongDataReader.Read<StoredProcInfo>(this.Execute("__GetStoredProcInfo"));
            }
        }
    }
}

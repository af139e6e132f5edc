/*
 * Captures one reflected method parameter: its name, type, and default if any, plus an out flag
 * that the caller supplies from the procedure's output list rather than from reflection.
 */
using System;
using System.Reflection;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodParameterInfo
    {
        public ApiMethodParameterInfo(ParameterInfo p, bool isOut = false)
        {
            this.Name = p.Name;
            this.Type = p.ParameterType;
            this.HasDefaultValue = p.HasDefaultValue;
            if (p.HasDefaultValue)
                this.DefaultValue = p.DefaultValue;
            this.IsOut = isOut;
        }

        public string Name { get; }
        public Type Type { get; }
        public object DefaultValue { get; }
        public bool HasDefaultValue { get; }
        public bool IsOut { get; }

        /// <summary>
        /// Unwraps Nullable, so an int? parameter shows as "Int32".
        /// </summary>
        public string FriendlyTypeName => (Nullable.GetUnderlyingType(this.Type) ?? this.Type).Name;
    }
}

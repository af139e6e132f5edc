using System.Collections.Immutable;
using System.ComponentModel;
using System.Reflection;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Vulnerabilities;

#nullable enable

namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Contains activity and notification definition information for use during dispatch.
/// </summary>
public sealed class ActivityDispatchContext : IVariableEvaluationContext, IVariableFunctionContext
{
    /// <summary>
    /// Loaded once per context in the constructor, so changes made to variables after construction
    /// are not seen during this dispatch.
    /// </summary>
    private readonly IReadOnlyList<Variables> variables;

    /// <summary>
    /// Initializes a new instance of the <see cref="ActivityDispatchContext"/> class.
    /// </summary>
    /// <param name="info">Information about the notifier.</param>
    /// <param name="activity">Information about the activity.</param>
    public ActivityDispatchContext(Notifiers_Extended info, IActivity activity)
    {
        this.variables = DB.Variables_GetVariables().AsReadOnly();
        this.Activity = activity;
        this.NotifierId = info.Notifier_Id;
        // Left null when the notifier configuration is not valid.
        this.NotifierName = info.Notifier_Configuration.IsValid ? info.Notifier_Configuration.Value.Description : null;
    }

    // these aren't really used in this context

    CancellationToken IVariableFunctionContext.CancellationToken => default;
    /// <summary>
    /// The notification context has no project, environment, execution or server scope, so these
    /// are always null.
    /// </summary>
    int? IVariableFunctionContext.ProjectId => null;
    int? IVariableFunctionContext.EnvironmentId => null;
    int? IVariableFunctionContext.ExecutionId => null;
    int? IVariableFunctionContext.ServerId => null;
    int? IVariableFunctionContext.ServerRoleId => null;


    /// <summary>
    /// Gets the activity information.
    /// </summary>
    public IActivity Activity { get; }

    /// <summary>
    /// Gets the notification definition ID.
    /// </summary>
    public int NotifierId { get; }
    /// <summary>
    /// Gets the notifier name.
    /// </summary>
    public string? NotifierName { get; }

    /// <summary>
    /// Gets the affected vulnerability information, if the activity concerns a vulnerability.
    /// </summary>
    public PgvdVulnerability? Vulnerability => this.Activity as IVulnerabilityActivity is { } v ? v.Vulnerability : null;

    /// <summary>
    /// Attempts to evaluate a variable function with the specified name and arguments.
    /// </summary>
    /// <param name="functionName">Name of the function.</param>
    /// <param name="arguments">Native arguments passed to the function.</param>
    /// <returns>Evaluated value of the function, or null if the function was not found.</returns>
    async ValueTask<RuntimeValue?> IVariableEvaluationContext.TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
    {
        // Builds and populates the function first; a missing required argument throws here rather
        // than returning null.
        var function = GetVariableFunctionInternal(functionName, arguments);
        if (function is IAsyncVariableFunction asyncFunction)
            return await asyncFunction.EvaluateAsync(this).ConfigureAwait(false);
        else if (function is not null)
            return function.Evaluate(this);

        // Null signals that no function carries this name as an alias.
        return null;
    }
    /// <summary>
    /// Attempts to evaluate the value of a variable with the specified name.
    /// </summary>
    /// <param name="variableName">Name of the variable to evaluate.</param>
    /// <returns>Evaluated value of the variable, or null if the variable was not found.</returns>
    RuntimeValue? IVariableEvaluationContext.TryGetVariableValue(RuntimeVariableName variableName) => this.TryGetVariableValueInternal(variableName);
    /// <summary>
    /// Attempts to evaluate the value of a variable with the specified name.
    /// </summary>
    /// <param name="variableName">Name of the variable to evaluate.</param>
    /// <returns>Evaluated value of the variable, or null if the variable was not found.</returns>
    ValueTask<RuntimeValue?> IVariableEvaluationContext.TryGetVariableValueAsync(RuntimeVariableName variableName) => ValueTask.FromResult(this.TryGetVariableValueInternal(variableName));

    private RuntimeValue? TryGetVariableValueInternal(RuntimeVariableName variableName)
    {
        // Matches the name case-insensitively and keeps global variables plus those for the
        // activity's feed. Ordering by Feed_Id descending puts any feed-specific value (positive
        // id) ahead of the global one (treated as 0), so the feed value wins.
        var variable = this.variables
            .Where(v => string.Equals(v.Variable_Name, variableName.Name, StringComparison.OrdinalIgnoreCase))
            .Where(v => v.Feed_Id is not { } feedId || (FeedId)feedId == this.Activity.FeedId)
            .OrderByDescending(v => v.Feed_Id ?? 0)
            .FirstOrDefault();

        if (variable is null)
            return null;

        // Stored values are raw UTF-8 bytes.
        var valueText = PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value);

        // Type code "S" is returned as the literal text; any other code is parsed as a processed
        // string, which can yield arrays and maps.
        if (variable.ValueType_Code == "S")
            return new RuntimeValue(valueText);

        return GetRuntimeValue(ProcessedString.Parse(valueText).Value);
    }
    private static VariableFunction? GetVariableFunctionInternal(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments)
    {
        ArgumentNullException.ThrowIfNull(functionName);
        ArgumentNullException.ThrowIfNull(arguments);

        var component = GetComponent(functionName);
        if (component is null)
            return null;

        // Requires a public parameterless constructor on the component type.
        var function = (VariableFunction)Activator.CreateInstance(component.ComponentType)!;
        // Parameter properties are ordered by their declared Index, so positional arguments map
        // onto them in that order. The display name, when present, is used in the missing-argument
        // message.
        var props = component.ComponentType.GetProperties()
            .Select(p => new { p, attr = p.GetCustomAttribute<VariableFunctionParameterAttribute>() })
            .Where(a => a.attr is not null)
            .Select(a => new { p = a.p, a = a.attr!, n = a.p.GetCustomAttribute<DisplayNameAttribute>() })
            .OrderBy(a => a.a.Index)
            .Select(a => new { a.p, a.a.Optional, a.n?.DisplayName })
            .ToList();

        // Extra arguments beyond the declared parameters are not assigned here; they are passed
        // only to a variadic property if one exists.
        int minArgsLength = Math.Min(props.Count, arguments.Count);
        for (int i = 0; i < minArgsLength; i++)
        {
            var arg = arguments[i];
            var prop = props[i];

            var propValue = Mapper.Coerce(arg, prop.p);

            prop.p.SetValue(function, propValue);
        }

        // Only the first required parameter left unfilled is reported. Optional ones keep their
        // default values.
        var missingArg = props.Skip(minArgsLength).FirstOrDefault(p => !p.Optional);
        if (missingArg is not null)
            throw new VariableFunctionArgumentMissingException(missingArg.DisplayName ?? missingArg.p.Name);

        // Arguments past the declared parameters are collected into a new List of the variadic
        // property's element type. If the property is missing or not enumerable, they are silently
        // dropped.
        var variadicParam = component.ComponentType.GetCustomAttribute<VariadicVariableFunctionAttribute>();
        if (variadicParam is not null)
        {
            var variadicProp = component.ComponentType.GetProperty(variadicParam.VariadicPropertyName);
            if (variadicProp != null)
            {
                var elementType = CoreScriptPropertyMapper.GetEnumerableType(variadicProp.PropertyType);
                if (elementType is not null)
                {
                    var list = (System.Collections.IList?)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
                    foreach (var a in arguments.Skip(minArgsLength))
                        list.Add(Mapper.Coerce(a, variadicProp, elementType));

                    variadicProp.SetValue(function, list);
                }
            }
        }

        return function;
    }
    internal static RuntimeValue GetRuntimeValue(TextValueFragment value)
    {
        // Converts parsed text recursively into runtime values. An unknown fragment type produces
        // a placeholder string instead of throwing.
        return value switch
        {
            ArrayTextValue a => new([.. a.Items.Select(GetRuntimeValue)]),
            MapTextValue map => new(map.Map.ToDictionary(v => v.Key, v => GetRuntimeValue(v.Value))),
            LiteralTextValue lit => new(lit.Text),
            _ => (RuntimeValue)$"<{value.GetType().Name} is invalid>"
        };
    }
    /// <summary>
    /// Returns the first VariableFunction component with a matching script alias, compared
    /// case-insensitively; null when none match.
    /// </summary>
    internal static ExtensionComponent? GetComponent(RuntimeVariableName functionName)
    {
        ArgumentNullException.ThrowIfNull(functionName);

        return ExtensionsManager.GetComponentsByBaseClass<VariableFunction>()
            .Select(c => new { c, aliases = c.ComponentType.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias) })
            .Where(a => a.aliases.Contains(functionName.Name, StringComparer.OrdinalIgnoreCase))
            .Select(a => a.c)
            .FirstOrDefault();
    }

    /// <summary>
    /// The notification context has no template containers or output properties, so those hooks are
    /// disabled and variable expansion is always allowed.
    /// </summary>
    private sealed class Mapper : CoreScriptPropertyMapper
    {
        private Mapper() { }

        protected override Type? TemplateContainerType => null;

        public static object? Coerce(RuntimeValue value, PropertyInfo property, Type? type = null) => new Mapper().CoerceValue(value, property, type);

        protected override IEnumerable<string> GetScriptAliases(PropertyInfo property)
        {
            return property.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias);
        }
        protected override PropertyInfo? GetTemplateContainerTemplateProperty(Type templateType) => null;
        protected override bool IsOutputProperty(PropertyInfo property) => false;
        protected override bool ShouldExpandVariables(PropertyInfo property) => true;
    }
}

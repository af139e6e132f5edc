// Stand-in for the maker's extensibility library: variable functions, the named functions ($Name
// or @Name) that script text can call.
using System.Collections;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Where a function is evaluated; the ids are null when there is no such scope.
/// </summary>
public interface IVariableFunctionContext
{
    CancellationToken CancellationToken { get; }
    int? ProjectId { get; }
    int? EnvironmentId { get; }
    int? ExecutionId { get; }
    int? ServerId { get; }
    int? ServerRoleId { get; }
}

/// <summary>
/// A function called by one of its [ScriptAlias] names. Its arguments are set on the properties
/// marked with [VariableFunctionParameter] before it is evaluated.
/// </summary>
public abstract class VariableFunction
{
    public abstract RuntimeValue Evaluate(IVariableFunctionContext context);
}

/// <summary>
/// A function that returns a list (called as @Name).
/// </summary>
public abstract class VectorVariableFunction : VariableFunction
{
    public sealed override RuntimeValue Evaluate(IVariableFunctionContext context) => new(this.EvaluateVector(context).Cast<object?>().Select(RuntimeValue.FromObject));

    protected abstract IEnumerable EvaluateVector(IVariableFunctionContext context);
}

/// <summary>
/// A function that is evaluated asynchronously when the caller can wait for it.
/// </summary>
public interface IAsyncVariableFunction
{
    ValueTask<RuntimeValue> EvaluateAsync(IVariableFunctionContext context);
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ScriptAliasAttribute(string alias) : Attribute
{
    public string Alias { get; } = alias;
}

/// <summary>
/// The property receives the argument at this position.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class VariableFunctionParameterAttribute(int index) : Attribute
{
    public int Index { get; } = index;
    public bool Optional { get; set; }
}

/// <summary>
/// Arguments after the declared parameters go, as a list, to the named property.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class VariadicVariableFunctionAttribute(string variadicPropertyName) : Attribute
{
    public string VariadicPropertyName { get; } = variadicPropertyName;
}

public sealed class VariableFunctionArgumentMissingException(string argumentName)
    : Exception($"Missing required argument: {argumentName}.")
{
    public string ArgumentName { get; } = argumentName;
}

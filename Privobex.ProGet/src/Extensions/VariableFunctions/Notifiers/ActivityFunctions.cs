using System.ComponentModel;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.Notifiers;

namespace Privobex.ProGet.Extensions.VariableFunctions.Notifiers;

// The variables that the notifiers' default templates and conditions name ($PackageId,
// $PackageVersion, $PackageEvent, $UserName, $FeedName, $FeedType, $PackageProperty): each reads
// the activity being dispatched, and fails when the activity has no such value.

[Description("The name of the package in context.")]
[ScriptAlias("PackageId")]
public sealed class PackageIdFunction : VariableFunction
{
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => ActivityOf<IPackageActivity>(context, "PackageId").PackageMetadata.Name;

    /// <summary>
    /// The context must be an ActivityDispatchContext, or the cast throws. An activity of the wrong
    /// kind fails with a message naming the variable, e.g. "$PackageId".
    /// </summary>
    internal static T ActivityOf<T>(IVariableFunctionContext context, string name) where T : class
        => ((ActivityDispatchContext)context).Activity as T ?? throw new ExecutionFailureException($"${name} can only be used when there is a {(typeof(T) == typeof(IEventActivity) ? "event" : "package")} in context.");
}

[Description("The version of the package in context.")]
[ScriptAlias("PackageVersion")]
public sealed class PackageVersionFunction : VariableFunction
{
    /// <summary>
    /// A package without a version yields a null value.
    /// </summary>
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => PackageIdFunction.ActivityOf<IPackageActivity>(context, "PackageVersion").PackageMetadata.Version?.ToString();
}

[Description("The event in context, e.g. Added; in lower case when the argument is true.")]
[ScriptAlias("PackageEvent")]
public sealed class PackageEventFunction : VariableFunction
{
    [VariableFunctionParameter(0, Optional = true)]
    [DisplayName("lowercase")]
    public bool LowerCase { get; set; }

    public override RuntimeValue Evaluate(IVariableFunctionContext context)
    {
        // GetName may return null for an unknown code, which stays null in either case.
        var name = Data.Domains.NotifierPackageEventTypes.GetName(PackageIdFunction.ActivityOf<IEventActivity>(context, "PackageEvent").EventCode);
        return this.LowerCase ? name?.ToLowerInvariant() : name;
    }
}

[Description("The user who caused the event in context.")]
[ScriptAlias("UserName")]
public sealed class UserNameFunction : VariableFunction
{
    /// <summary>
    /// An event with no user is reported as "Anonymous".
    /// </summary>
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => PackageIdFunction.ActivityOf<IEventActivity>(context, "UserName").UserName ?? "Anonymous";
}

[Description("The name of the feed in context.")]
[ScriptAlias("FeedName")]
public sealed class FeedNameFunction : VariableFunction
{
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => FeedOf(context, "FeedName").Feed_Name;

    /// <summary>
    /// Fails both when the activity has no feed and when the feed id is not in FeedCache.
    /// </summary>
    internal static Data.Tables.Feeds FeedOf(IVariableFunctionContext context, string name)
        => (((ActivityDispatchContext)context).Activity.FeedId is { } id ? FeedCache.GetFeed(id) : null) ?? throw new ExecutionFailureException($"${name} can only be used when there is a feed in context.");
}

[Description("The type of the feed in context, e.g. NuGet.")]
[ScriptAlias("FeedType")]
public sealed class FeedTypeFunction : VariableFunction
{
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => FeedNameFunction.FeedOf(context, "FeedType").FeedType_Name;
}

[Description("A property of the package in context (empty when the package has none).")]
[ScriptAlias("PackageProperty")]
public sealed class PackagePropertyFunction : VariableFunction
{
    [VariableFunctionParameter(0)]
    [DisplayName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// A null property name is looked up as an empty string. A missing property yields null.
    /// </summary>
    public override RuntimeValue Evaluate(IVariableFunctionContext context) => PackageIdFunction.ActivityOf<IPackageActivity>(context, "PackageProperty").GetProperty(this.Name ?? string.Empty)?.ToString();
}

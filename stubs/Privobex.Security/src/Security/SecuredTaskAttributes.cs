// Stand-in for the maker's security library (Privobex.Security): the attributes that name the task a
// page, handler or method requires, and the exception for a denied task.
namespace Privobex.Security;

/// <summary>
/// The user must be able to perform <see cref="Task"/> (a member of the product's task enum) to
/// use the page, handler or method.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class SecuredTaskRequiredAttribute(object task) : Attribute
{
    public Enum Task { get; } = task as Enum ?? throw new ArgumentException("A secured task must be an enum member.", nameof(task));
}

/// <summary>
/// The method checks its tasks itself; the automatic check of SecuredTaskRequired is skipped.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ForceManualTaskValidationAttribute : Attribute
{
}

public sealed class SecuredTaskDeniedException(Enum task, string? userName)
    : Exception($"The user \"{userName}\" is not authorized to perform the task {task}.")
{
    public Enum Task { get; } = task;
    /// <summary>
    /// The task's id: the numeric value of <see cref="Task"/>.
    /// </summary>
    public int SecuredTask => Convert.ToInt32(this.Task);
    public string? UserName { get; } = userName;
}

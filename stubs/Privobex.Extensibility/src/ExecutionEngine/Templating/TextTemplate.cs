// Stand-in for the maker's execution engine: a text template whose variables and functions are
// replaced by their values.
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Templating;

/// <summary>
/// Template text written like a <see cref="ProcessedString"/>: each expression is replaced by the
/// text of its value.
/// </summary>
public sealed class TextTemplate
{
    private readonly ProcessedString text;

    private TextTemplate(ProcessedString text) => this.text = text;

    public static TextTemplate Parse(string? text) => new(ProcessedString.Parse(text));

    public async Task<string> EvaluateAsync(TextTemplateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment.VariableContext);
        try
        {
            return (await this.text.EvaluateValueAsync(environment.VariableContext).ConfigureAwait(false)).AsString();
        }
        catch (Exception ex)
        {
            environment.Log?.Invoke(MessageLevel.Error, "Template evaluation failed: " + ex.Message);
            throw;
        }
    }
}

public sealed class TextTemplateEnvironment
{
    /// <summary>
    /// The object the template is evaluated for (a notifier, for example).
    /// </summary>
    public object? ExternalContext { get; init; }
    public IVariableEvaluationContext? VariableContext { get; init; }
    /// <summary>
    /// Receives messages about the evaluation.
    /// </summary>
    public Action<MessageLevel, string>? Log { get; init; }
}

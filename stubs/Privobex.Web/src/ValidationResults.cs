// Stand-in for the maker's web framework: the outcome of a validation, valid or not with a message.
namespace Privobex.Web;

public sealed class ValidationResults
{
    public static readonly ValidationResults Valid = new();

    public ValidationResults()
        : this(true)
    {
    }
    public ValidationResults(bool valid, string? message = null)
    {
        this.IsValid = valid;
        this.Message = message;
    }

    public bool IsValid { get; }
    public string? Message { get; }

    /// <summary>
    /// True is a valid result; false is an invalid one without a message.
    /// </summary>
    public static implicit operator ValidationResults(bool valid) => valid ? Valid : new ValidationResults(false);
    public static implicit operator ValidationResults((bool valid, string? message) results) => new(results.valid, results.message);
    public static bool operator !(ValidationResults results) => !results.IsValid;
}

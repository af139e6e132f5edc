// Stand-in for the maker's security library (Privobex.Security): a secured task, optionally limited
// to one feed or feed group.
namespace Privobex.Security;

/// <summary>
/// A task of the product's task enum, checked system-wide or for one feed or feed group.
/// </summary>
public readonly struct ScopedTask(Enum task, int? feedId = null, int? feedGroupId = null)
{
    public Enum Task { get; } = task;
    /// <summary>
    /// The task's id as stored with privileges: the numeric value of the enum member.
    /// </summary>
    public int TaskId => Convert.ToInt32(this.Task);
    public int? FeedId { get; } = feedId;
    public int? FeedGroupId { get; } = feedGroupId;

    public override string ToString() => this.Task + (this.FeedId.HasValue ? " (feed " + this.FeedId + ")" : this.FeedGroupId.HasValue ? " (feed group " + this.FeedGroupId + ")" : string.Empty);
}

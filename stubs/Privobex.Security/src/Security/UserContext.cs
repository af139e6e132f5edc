// Stand-in for the maker's security library (Privobex.Security): the user code runs for, and what
// that user may do.
using System.Reflection;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;

namespace Privobex.Security;

public sealed class UserContext
{
    /// <summary>
    /// The item of the request that holds its user (set by the product's HTTP module).
    /// </summary>
    private const string RequestUserItem = "ProGetUserInfo";
    private static readonly Lazy<TaskCheckerBase?> taskChecker = new(FindTaskChecker);

    public UserContext(IUserDirectoryUser userInfo) => this.UserInfo = userInfo ?? throw new ArgumentNullException(nameof(userInfo));
    private UserContext(object? requestUser) => this.UserInfo = requestUser as IUserDirectoryUser;

    /// <summary>
    /// The context of the current request, or null outside a request.
    /// </summary>
    public static UserContext? Current => AhHttpContext.Current is { } context ? new UserContext(context.Items.TryGetValue(RequestUserItem, out var user) ? user : null) : null;
    /// <summary>
    /// The product's task checker: its one concrete subclass of <see cref="TaskCheckerBase"/>
    /// with a public parameterless constructor, found among the loaded assemblies.
    /// </summary>
    public static TaskCheckerBase? CurrentTaskChecker => taskChecker.Value;

    /// <summary>
    /// The user, or null while the request's user is not yet known.
    /// </summary>
    public IUserDirectoryUser? UserInfo { get; }
    public bool IsAvailable => this.UserInfo is not null;

    public bool CanPerformTask(ref ScopedTask task) => this.UserInfo is not null && CurrentTaskChecker?.FindPrivilege(this.UserInfo, ref task) > 0;
    public bool CanPerformTask(ScopedTask task) => this.CanPerformTask(ref task);
    public bool CanPerformTask(Enum task, int? feedId = null) => this.CanPerformTask(new ScopedTask(task, feedId));
    public bool CanPerformAnyTask() => this.UserInfo is not null && (CurrentTaskChecker?.CanPerformAnyTask(this.UserInfo) ?? false);

    /// <summary>
    /// Whether the current user may perform the task in the feed group.
    /// </summary>
    public static bool CanDo(Enum task, int? feedGroupId) => Current?.CanPerformTask(new ScopedTask(task, null, feedGroupId)) ?? false;
    /// <summary>
    /// Drops the cached privileges, so changes to them apply at once.
    /// </summary>
    public static void InvalidateCache() => CurrentTaskChecker?.InvalidateCache();

    private static TaskCheckerBase? FindTaskChecker()
    {
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(GetTypes)
            .FirstOrDefault(t => t.IsSubclassOf(typeof(TaskCheckerBase)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) is not null);

        return type is null ? null : (TaskCheckerBase)Activator.CreateInstance(type)!;

        static IEnumerable<Type> GetTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.OfType<Type>();
            }
        }
    }
}

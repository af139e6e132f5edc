/*
 * Renders the details page of one execution: a tree of its log scopes, built on the server, goes
 * with endpoint URLs to a client script entry point, which can fetch more entries for a scope
 * through the page's Ajax method. InitializeAsync may first redirect to the in-progress page.
 * CreateChildControlsAsync then returns a 404 when no execution record is present, and otherwise
 * builds the tree. CreateLogTreeAsync loads scopes and selected entries within one database
 * context and wraps them as ScopedExecutionLogData. LogTree then links those by parent sequence
 * into nested LogTreeNode objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/execution-details")]
    internal sealed class ExecutionDetailsPage : ExecutionPageBase
    {
        [YNQueryStringArgument(IsOptional = true)]
        public bool? NoAutoRedirect { get; set; }

        /// <summary>
        /// Both values go through Arg. Leaving noAutoRedirect null leaves the optional argument
        /// unset, so the page may still redirect.
        /// </summary>
        public static string BuildUrl(int executionId, bool? noAutoRedirect = null) => HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(Arg("ExecutionId", executionId), Arg("NoAutoRedirect", noAutoRedirect));

        protected override async Task InitializeAsync()
        {
            // Runs the base initialization before ExecutionInfo is read below.
            await base.InitializeAsync();

            // Only a NoAutoRedirect of true suppresses the redirect; null and false both allow it.
            // When the run-state code is "X", the page redirects to ExecutionInProgressPage for
            // the same ID.
            if (this.NoAutoRedirect != true)
            {
                if (this.ExecutionInfo.ExecutionRunState_Code == "X")
                {
                    this.Context.Response.Redirect(ExecutionInProgressPage.BuildUrl(this.ExecutionId));
                }
            }
        }
        protected override async Task CreateChildControlsAsync()
        {
            this.Title = "Execution #" + this.ExecutionId;

            // The pattern both null-checks ExecutionInfo and binds it as Executions_Extended, so a
            // null value or one of another type gives a 404.
            if (this.ExecutionInfo is not Executions_Extended execution)
            {
                throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");
            }

            // The client receives the execution data, the initial log tree (null when there is no
            // root scope), the Ajax URL of GetLogEntriesAsync, and download and view-as-text URLs
            // for the log at Debug level. cancelUrl is the CancelExecution Ajax URL with the
            // execution ID appended, but only while CanceledOn_Date is null; otherwise it is an
            // empty string.
            var log = new KnockoutContainer(this)
            {
                EntryPoint = "BmOtterScriptExecutionDetailsPage.Init",
                InputArguments = new KnockoutContainerInput
                {
                    execution = new ExecutionData(execution),
                    logs = await CreateLogTreeAsync(),
                    getLogEntriesUrl = Ajax.GetUrl(GetLogEntriesAsync),
                    cancelUrl = execution.CanceledOn_Date == null ? Ajax.GetUrl((Func<AhHttpContext, Task>)ExecutionInProgressPage.CancelExecution) + "?executionId=" + this.ExecutionId : string.Empty,
                    executionId = this.ExecutionId,
                    canViewDebugLogs = true,
                    downloadUrl = ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug, download: true),
                    viewTextUrl = ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug, download: false),
                }
            };

            this.MainContent.Add(new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Executions", ExecutionsListPage.BuildUrl() }
                    },
                    new H1(this.Title)
                )),
                new ContentContainer(
                    log
                )
            );
        }

        /// <summary>
        /// Returns all non-debug entries of one scope to the client. An unknown execution ID throws
        /// rather than yielding an empty result.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetLogEntriesAsync(int executionId, int scopeSequence)
        {
            if (await DB.Executions_GetExecutionAsync(executionId) is not { } execution)
                throw new InvalidOperationException("Invalid execution ID.");

            var logEntries = await DB.Executions_GetLogEntriesAsync(executionId, scopeSequence, logLevel: null, excludeDebug: true);

            // The Select is deferred and runs when the returned sequence is enumerated.
            return logEntries.Select(e => new ScopedExecutionLogEntryData(e));
        }
        /// <summary>
        /// Preloads the root scope's full entries and the warning-level entries of other scopes. It
        /// also preloads full entries for each ancestor of a scope whose highest level is Warning
        /// or above, so those paths show without further requests. Returns null when every scope
        /// has a parent.
        /// </summary>
        private async Task<LogTree> CreateLogTreeAsync()
        {
            ILookup<int, ScopedExecutionLogEntryData> warningLogsByScope;
            // Holds the scopes whose full entry list is loaded; the same set later decides which
            // scopes start expanded.
            var forcedExpandedScopes = new HashSet<int>();
            IList<ScopedExecutionLogs> allScopes;

            using (var db = new DB.Context())
            {
                allScopes = await db.Executions_GetExecutionLogScopesAsync(this.ExecutionId);

                // The root is the lowest-sequence scope with no parent. Any other parentless scope
                // still lands at the top level through key 0, but its full entries are not
                // preloaded.
                var rootScope = allScopes.OrderBy(s => s.Scope_Sequence).FirstOrDefault(s => s.Parent_Scope_Sequence == null);
                if (rootScope == null)
                    return null;

                var logEntries = (await db.Executions_GetLogEntriesAsync(this.ExecutionId, rootScope.Scope_Sequence, logLevel: null, excludeDebug: true)).ToList();
                // Adds entries fetched with the Warning level filter from every scope (scopeSeq
                // null), skipping the root's entries because the root's full list is already
                // present.
                logEntries.AddRange(
                    (await db.Executions_GetLogEntriesAsync(this.ExecutionId, scopeSeq: null, logLevel: (int)MessageLevel.Warning, excludeDebug: true))
                    .Where(e => e.Scope_Sequence != rootScope.Scope_Sequence)
                );

                // Marking the root first makes every ancestor walk end there instead of reloading
                // it.
                forcedExpandedScopes.Add(rootScope.Scope_Sequence);

                foreach (var scope in allScopes.Where(s => s.HighestLogEntry_Level >= (int)MessageLevel.Warning))
                {
                    int? currentId = scope.Parent_Scope_Sequence;
                    // Example: scope 3 has an error, its parent is 2, and 2's parent is root 1.
                    // The walk loads scope 2, then Add(1) returns false and the walk ends. Scope 3
                    // keeps only its warning-level entries, and a second warning scope under 2
                    // would stop at once.
                    while (currentId != null && forcedExpandedScopes.Add(currentId.Value))
                    {
                        // First throws if a parent sequence names no scope in allScopes.
                        var parent = allScopes.First(s => s.Scope_Sequence == currentId);
                        // Drops the warning-level entries already added for this scope before
                        // loading its full list, so none appear twice.
                        logEntries.RemoveAll(e => e.Scope_Sequence == currentId);
                        logEntries.AddRange(await db.Executions_GetLogEntriesAsync(this.ExecutionId, currentId, logLevel: null, excludeDebug: true));

                        // The walk stops at a scope whose Parent_Scope_Sequence is null, or at a
                        // scope that is already loaded (such as the root).
                        currentId = parent.Parent_Scope_Sequence;
                    }
                }

                // The lookup is materialized while the context is still open; indexing it with a
                // scope that has no entries yields an empty sequence.
                warningLogsByScope = logEntries
                    .Select(e => new ScopedExecutionLogEntryData(e))
                    .ToLookup(e => e.scopeSeq);
            }

            // Each scope's entries come from the lookup. Because a null parent becomes 0,
            // top-level scopes are grouped under key 0, which LogTree uses as its starting point.
            var logsByParent = allScopes.Select(
                s => new ScopedExecutionLogData(s, warningLogsByScope[s.Scope_Sequence], forcedExpandedScopes)
            ).ToLookup(s => s.parentSeq);

            return new LogTree(logsByParent);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/executions/executiondetailspage.cs.js"));

            // The dark-mode stylesheet is included after the base stylesheet.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(new StylesheetResource("/pages/executions/executiondetailspage.cs.darkmode.css"));
            }
        }

        /// <summary>
        /// Display data for one log scope: the name is decoded, the dates are formatted, and the
        /// highest level selects an icon CSS class.
        /// </summary>
        public sealed class ScopedExecutionLogData
        {
            public ScopedExecutionLogData(ScopedExecutionLogs logScope, IEnumerable<ScopedExecutionLogEntryData> entries, ISet<int> forcedExpandScopes)
            {
                this.seq = logScope.Scope_Sequence;
                // 0 stands for "no parent", so the value can serve as a key in the parent lookup.
                this.parentSeq = logScope.Parent_Scope_Sequence ?? 0;
                // Scope_Name is stored as bytes and decoded as UTF-8.
                this.name = PrivobexLib.UTF8Encoding.GetString(logScope.Scope_Name);
                this.start = WUtil.FormatUtcDateTime(logScope.Start_Date, DateTimeFormat.Full);
                this.end = WUtil.FormatUtcDateTime(logScope.End_Date, DateTimeFormat.Full);
                this.maxLevel = logScope.HighestLogEntry_Level;
                this.imgCssClass = GetCssClass(logScope.HighestLogEntry_Level is int i ? (MessageLevel)i : null);

                // A scope with preloaded entries starts expanded. Without them, entries stays null
                // and the scope starts collapsed unless it is in the forced set.
                if (entries.Any())
                {
                    this.entries = entries;
                }
                else
                {
                    this.initiallyCollapsed = !forcedExpandScopes.Contains(logScope.Scope_Sequence);
                }

                // Parentless scopes always start expanded, whatever the branch above set.
                if (logScope.Parent_Scope_Sequence == null)
                {
                    this.initiallyCollapsed = false;
                }
            }

            public int seq { get; }
            public int parentSeq { get; }
            public string name { get; }
            public string start { get; }
            public string end { get; }
            public int? maxLevel { get; }
            public string imgCssClass { get; }
            public bool initiallyCollapsed { get; }
            public IEnumerable<ScopedExecutionLogEntryData> entries { get; }
            
            /// <summary>
            /// Only Warning and Error get an icon class; null and every other level give null.
            /// </summary>
            private string GetCssClass(MessageLevel? m)
            {
                switch (m)
                {
                    case MessageLevel.Warning:
                        return "warn";
                    case MessageLevel.Error:
                        return "error";
                    default:
                        return null;
                }
            }
        }
        public sealed class ScopedExecutionLogEntryData
        {
            public ScopedExecutionLogEntryData(ScopedExecutionLogEntries entry)
            {
                this.scopeSeq = entry.Scope_Sequence;
                this.seq = entry.LogEntry_Sequence;
                this.level = entry.LogEntry_Level;
                this.text = PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text);
                this.date = WUtil.FormatUtcDateTime(entry.LogEntry_Date, DateTimeFormat.Short);
                this.cssClass = GetCssClass((MessageLevel)entry.LogEntry_Level);
            }

            public int scopeSeq { get; }
            public int seq { get; }
            public int level { get; }
            public string text { get; }
            public string date { get; }
            public string cssClass { get; }

            /// <summary>
            /// Information maps to "info"; any other level uses its lowercased enum name, so
            /// Warning gives "warning", unlike the scope class "warn".
            /// </summary>
            private static string GetCssClass(MessageLevel m) => m switch
            {
                MessageLevel.Information => "info",
                _ => m.ToString().ToLowerInvariant()
            };
        }

        public sealed class LogTree
        {
            private readonly ILookup<int, ScopedExecutionLogData> scopesByParent;

            public LogTree(ILookup<int, ScopedExecutionLogData> scopesByParent)
            {
                this.scopesByParent = scopesByParent;
                // Building starts from a null scope whose children are the scopes under key 0, so
                // the root node's data is null.
                this.root = this.BuildTreeNodeRecursive();
            }

            public LogTreeNode root { get; }

            private LogTreeNode BuildTreeNodeRecursive(ScopedExecutionLogData scope = null)
            {
                // Children is a deferred Select, so each subtree is built when children is
                // enumerated and built again on every enumeration.
                return new LogTreeNode(
                    scope,
                    this.scopesByParent[scope?.seq ?? 0].Select(s => BuildTreeNodeRecursive(s))
                );
            }
        }
        public sealed class LogTreeNode
        {
            public LogTreeNode(ScopedExecutionLogData data, IEnumerable<LogTreeNode> children)
            {
                this.data = data;
                this.children = children;
            }

            public ScopedExecutionLogData data { get; }
            public IEnumerable<LogTreeNode> children { get; }
        }

        /// <summary>
        /// Argument object passed to the client entry point as InputArguments.
        /// </summary>
        public sealed class KnockoutContainerInput
        {
            public ExecutionData execution { get; set; }
            public object logs { get; set; }
            public string getLogEntriesUrl { get; set; }
            public string testResultsUrl { get; set; }
            public string cancelUrl { get; set; }
            public int executionId { get; set; }
            public bool canViewDebugLogs { get; set; }
            public string changeStatusUrl { get; set; }
            public string downloadUrl { get; set; }
            public string viewTextUrl { get; set; }
        }
    }
}

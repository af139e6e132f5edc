/*
 * Shows a modal form that creates a variable or edits an existing one. The form can be scoped to a
 * feed. The variable's current state, or the page's query arguments, is packed into a
 * `VariableJsonData` object and handed to a client-side script through `KnockoutContainer`,
 * together with the feeds the user may manage. On save, the script's result is read back as JSON
 * from a hidden form field. The page checks permissions for the chosen feed and then writes the
 * variable through `DB`. One lazily loaded row is shared by privilege validation and control
 * creation, so the database lookup runs at most once per request.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Variables
{
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/variables/edit")]
    internal sealed class CreateOrEditVariablePage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Defers `Variables_GetVariable` until first use, so the privilege check and the form
        /// building share a single query result.
        /// </summary>
        private Lazy<Tables.Variables> variable;
        /// <summary>
        /// Name of the form field from which the save handler reads the client's JSON; the same
        /// name is passed to the script so both sides agree on it.
        /// </summary>
        private const string HiddenFieldName = "ctlJsonResult";

        public CreateOrEditVariablePage()
        {
            this.variable = new Lazy<Tables.Variables>(() => DB.Variables_GetVariable(this.VariableId));
        }

        public static string BuildUrl(int variableId)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg(nameof(VariableId), variableId));
        }

        public static string BuildUrl(string defaultVariableName)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg(nameof(DefaultVariableName), defaultVariableName));
        }

        /// <summary>
        /// Because `feedId` defaults to null, calling `BuildUrl()` with no argument yields an
        /// unscoped create page.
        /// </summary>
        public static string BuildUrl(int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg(nameof(FeedId), feedId));
        }

        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string DefaultVariableName { get; set; }

        protected override void CreateChildControls()
        {
            // `VariableId` alone chooses the mode; a page opened with only `FeedId` or
            // `DefaultVariableName` still counts as create.
            this.Title = (this.VariableId == null ? "Create" : "Edit") + " Variable";

            string error = null;

            // The handler assigns to the captured `error` local. Because `GetInputArguments` below
            // also captures the variable, not its value, a failure set before the arguments are
            // read reaches the client as `requestError`.
            var saveButton = new PostBackButtonLink("Save Variable", () =>
            {
                try
                {
                    var json = this.Context.Request.Form[HiddenFieldName];
                    var data = JsonConvert.DeserializeObject<VariableJsonData>(json);
                    // Permission is checked against the feed the client submitted, not the one in
                    // the query string, so moving a variable to another feed needs rights on the
                    // target feed.
                    VariableSecurity.ValidateManagePermissions(data.feedId);
                    var input = VariableInputData.Parse(data.name, data.value);
                    // Passes the page's `VariableId`, which is null in create mode, so one call
                    // serves both create and update.
                    DB.Variables_CreateOrUpdateVariable(input.VariableName, input.VariableTypeCode, input.Value, data.feedId, (YNIndicator)data.sensitive, (YNIndicator)false, this.VariableId);
                    this.CloseModalWindow(true, null, null);
                }
                catch (Exception ex)
                {
                    error = "There was an error saving the variable: " + ex.Message;
                }
            });

            // `Get` returns null when there is no stored row. In that case the form starts from
            // the query-string `FeedId`, and a blank name falls back to `DefaultVariableName`.
            var jsonVariable = VariableJsonData.Get(this.variable.Value) ?? VariableJsonData.FromPageArguments(this);
            if (string.IsNullOrEmpty(jsonVariable.name))
                jsonVariable.name = DefaultVariableName;

            var mainControl = new KnockoutContainer(this)
            {
                EntryPoint = nameof(CreateOrEditVariablePage) + ".Init",
                GetInputArguments = c => new
                {
                    initialValue = jsonVariable,
                    feeds = from f in DB.Feeds_GetFeeds(IsVirtual: false)
                                  where UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageFeedVariables, f.Feed_Id))
                                  select new NameIdPair(f.Feed_Id, f.Feed_Name),
                    hiddenFieldName = HiddenFieldName,
                    showSensitiveVariableRestriction = GetScopeCount(jsonVariable) != 1,
                    requestError = error
                }
            };

            AhControls.Add(
                this.MainContent,
                mainControl,
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Counts the non-null scope ids, currently only `feedId`. For example, `feedId` 4 gives 1
        /// and null gives 0.
        /// </summary>
        private static int GetScopeCount(VariableJsonData data)
        {
            return new int?[] { data.feedId }
                .Where(s => s != null)
                .Count(s => 1 != 0);
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            var tableFeedId = this.variable.Value?.Feed_Id;
            // A stored variable's own feed takes precedence over the query-string `FeedId`, so
            // editing is checked against where the variable actually lives.
            VariableSecurity.ValidateManagePermissions(tableFeedId != null ? tableFeedId : this.FeedId);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/variables/createoreditvariablepage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/variables/createoreditvariablepage.cs.js"));
        }

        /// <summary>
        /// Lowercase property names form the JSON contract shared with the client script, both for
        /// the initial value and for the posted result.
        /// </summary>
        private sealed class VariableJsonData
        {
            public static VariableJsonData Get(Tables.Variables data)
            {
                if (data == null)
                    return null;

                return new VariableJsonData
                {
                    sensitive = (bool)data.Sensitive_Indicator,
                    evaluateVariables = (bool)data.EvaluateVariables_Indicator,
                    type = data.ValueType_Code,
                    name = data.Variable_Name,
                    value = PrivobexLib.UTF8Encoding.GetString(data.Variable_Value),
                    feedId = data.Feed_Id
                };
            }

            public static VariableJsonData FromPageArguments(CreateOrEditVariablePage page)
            {
                return new VariableJsonData
                {
                    feedId = page.FeedId
                };
            }

            public bool sensitive { get; set; }

            public bool evaluateVariables { get; set; }

            public string type { get; set; }

            public string name { get; set; }

            public int? feedId { get; set; }

            public string value { get; set; }

        }

        /// <summary>
        /// Lowercase `id` and `name` give the serialized shape the script expects for each feed
        /// option.
        /// </summary>
        private sealed class NameIdPair
        {
            public NameIdPair(int id, string name)
            {
                this.id = id;
                this.name = name;
            }
            public int id { get; }
            public string name { get; }
        }
    }
}

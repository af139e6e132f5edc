/*
 * Builds the Variables & Expressions reference table from three sources: variable functions
 * discovered through ExtensionsManager, database custom variables the user may manage, and, when
 * Display is "everything", two fixed template keyword rows. Each source adds (Name, Row) pairs to
 * one list that is sorted by name at the end, so all kinds interleave alphabetically. The Display
 * query value filters the sources. DeleteVariable is an AJAX endpoint that rechecks scope
 * privileges before removing a variable.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;

[CanonicalUrl("/administration/notifiers/variables"), PageTitle("Variables & Expressions")]
internal sealed class ListVariablesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListVariablesPage>();
    [QueryStringArgument(IsOptional = true)]
    public string? Display { get; set; }

    protected override void CreateChildControls()
    {
        var table = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Type") { Width = 200 },
                "Description / Value",
                new AhTableHeaderCell("Type") { Width = 100 },
                new AhTableHeaderCell { Width = 30 }
            )
        );

        var rows = new List<(string Name, AhTableRow Row)>();
        foreach (var expr in ExtensionsManager.GetComponentsByBaseClass<VariableFunction>(ExtensionComponentFilterOptions.None))
        {
            // isProGet is true for any function outside the assembly that defines NotifierMan. The
            // default display ("") shows only functions from that assembly, "custom" shows none of
            // them, and "everything" shows them all.
            var isProGet = expr.ComponentType.Assembly != typeof(NotifierMan).Assembly;
            if (this.Display == "custom"
                || (this.Display != "everything" && isProGet))
            {
                continue;
            }

            // Functions without a ScriptAlias have no name to write in a template and are left
            // out.
            var name = expr.ComponentType.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias;
            if (name == null)
                continue;

            // Only properties marked as function parameters are listed, using their display name
            // when present, e.g. "Start, End".
            var parameters = string.Join(", ",
                expr.ComponentType.GetProperties()
                    .Where(prop => prop.GetCustomAttribute<VariableFunctionParameterAttribute>() != null)
                    .Select(prop => prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name)
            );

            var prefix = expr.ComponentType.IsSubclassOf(typeof(VectorVariableFunction)) ? "@" : "$";

            // Example: a vector function aliased "Range" with parameters "Start, End" renders as
            // "@Range(Start, End)". A variadic function renders "(... [, ...])" regardless of its
            // parameters, and one with no parameters gets no parentheses.
            var suffix = expr.ComponentType.GetCustomAttribute<VariadicVariableFunctionAttribute>() != null
                ? "(... [, ...])"
                : string.IsNullOrEmpty(parameters) ? null : $"({parameters})";

            rows.Add((
                Name: name,
                Row: new AhTableRow(
                    prefix + name + suffix,
                    expr.ComponentType.GetCustomAttributes<DescriptionAttribute>().FirstOrDefault()?.Description,
                    isProGet ? "OtterScript" : "Built-in",
                    ""
                )
            ));
        }

        foreach (var v in DB.Context.Default.Variables_GetVariables())
        {
            string p;
            // These are the type codes EditVariablePage writes: "V" and "M" get the @ and %
            // sigils, and anything else gets $.
            switch (v.ValueType_Code)
            {
                case "V":
                    p = "@";
                    break;
                case "M":
                    p = "%";
                    break;
                default:
                    p = "$";
                    break;
            }


            // AdministerPackages sees every variable. Otherwise a feed-scoped variable needs
            // ManageFeed on its feed, and a global one stays hidden.
            bool canIUse = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AdministerPackages);
            if (v.Feed_Id != null)
                canIUse |= WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeed, v.Feed_Id);

            if (!canIUse)
                continue;

            // A feed id not found in FeedCache leaves feedName null, and the cell then reads
            // "Custom ()".
            var feedName = v.Feed_Id == null ? "Global" : FeedCache.GetFeed(v.Feed_Id.Value)?.Feed_Name;
            // Sensitive values appear only as an italic "(hidden)". The delete button calls
            // DeleteVariable with this variable's id through an AJAX directive and updates the
            // table when closed.
            rows.Add((
                Name: v.Variable_Name,
                Row: new AhTableRow(
                    new A(EditVariablePage.BuildUrl(v.Variable_Id), $"{p}{v.Variable_Name}").ToModalLink(table),
                    !v.Sensitive_Indicator ? (object)PrivobexLib.UTF8Encoding.GetString(v.Variable_Value) : new I("(hidden)"),
                    $"Custom ({feedName})",
                    new  ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteVariable, v.Variable_Id), "Deleting a custom variable may cause errors in notifiers using them. Are you sure you want to delete this custom variable?")
                        {
                            UpdateOnClose = table
                        }
                    )
                )
            ));
        }

        // These keywords aren't extension components, so they are added by hand and only in the
        // "everything" view.
        if (this.Display == "everything")
        {
            rows.Add((
                Name: "foreach",
                Row: new AhTableRow(
                    "<% foreach %>",
                    "Iterates a list into a string to allow you to display text such as <% foreach $i in @Range(1,5) %> $i <% } %>",
                    "OtterScript",
                    ""
                )
            ));
            rows.Add((
                Name: "if",
                Row: new AhTableRow(
                    "<% if %>",
                    "Conditionally displays text such as <% if $PackageProperty(_branch) = master %> production <% } else { %> non-production ($PackageProperty(_branch)) <% } %>",
                    "OtterScript",
                    ""
                )
            ));
        }


        // Sorting by Name rather than by the displayed text keeps sigils like $ and @ from
        // splitting the alphabetical order.
        table.Body.Rows.AddRange(rows
            .OrderBy(v => v.Name)
            .Select(v => v.Row)
        );

        // Reached when filters and privileges leave no rows, e.g. the "custom" view for a user who
        // can manage no variables.
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(new AhTableCell("No custom variables found."));
        }

        // Option values match the strings CreateChildControls compares Display against.
        var display = new Select
        (
            new Privobex.Web.Controls.SimpleHtml.Option("Built-in & Custom Variables", ""),
            new Privobex.Web.Controls.SimpleHtml.Option("Custom Variables Only", "custom"),
            new Privobex.Web.Controls.SimpleHtml.Option("Everything (including OtterScript)", "everything")
        );


        var filter = new SimpleFilter(table);
        filter.Add("Display", display);
        this.HeadContent.Add(filter);

        var banner = new SimpleAdministrationBanner(this.Title, new BannerSection("Display:", display));
        banner.Add("Notifiers & Webhooks", ListNotifiersPage.BuildUrl());

        this.MainContent.AhControls
        (
            banner,
            new ContentContainer(
                InfoBox.Info(
                    this.Title,
                    " can be incorporated into email and webhook templates to reuse notifiers across feeds, extract specific information about packages and vulnerabilities, and create advanced data structures or reports. See ",
                    PrivobexDocsLink.NotifiersAndWebhooksCustom("Customizing Content & Webhooks"),
                    " to learn more.",
                    new ActionButtonContainer(
                        new ButtonLink(EditVariablePage.BuildUrl(), "Add Custom Variable").ToModalLink()
                    )
                ),
                table
            )
        );
    }
    /// <summary>
    /// Left empty; access is decided per variable by the canIUse check when listing and inside
    /// DeleteVariable.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
    /// <summary>
    /// Resolves the variable itself and applies the same scope rule as
    /// EditVariablePage.ValidateScopePrivileges before deleting. An unknown id returns without
    /// error.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteVariable(int id)
    {
        var variable = DB.Variables_GetVariable(id);
        if (variable == null)
            return;

        if (variable.Feed_Id == null)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.AdministerPackages);
        }
        else
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, variable.Feed_Id);
        }

        DB.Variables_DeleteVariable(id);
    }
}

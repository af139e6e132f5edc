/*
 * Lists variable functions found through the extensions manager, custom variables from the
 * database and, optionally, two OtterScript statements. All of them go into one table sorted by
 * name. The Display query value picks the set. "custom" shows only custom variables, "everything"
 * adds extension functions and the foreach/if rows, and any other value shows built-in functions
 * plus custom variables. A custom variable is listed only for users allowed to configure ProGet,
 * or allowed to manage variables on that variable's feed. Its delete button calls the static
 * DeleteVariable Ajax method, which repeats the privilege check on the server side.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers.Variables;

[CanonicalUrl("/administration/notifiers/variables")]
[PageTitle("Variables & Expressions")]
internal sealed class ListVariablesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListVariablesPage>();

    [QueryStringArgument(IsOptional = true)]
    public string Display { get; set; }

    protected override void CreateChildControls()
    {
        // The second "Type" column holds the source label: Built-in, OtterScript or Custom (feed
        // name). The last, narrow column holds the delete button.
        var table = new AhTable(
            new AhTableHeaderRow(
                new AhTableHeaderCell("Type") { Width = 200 },
                "Description / Value",
                new AhTableHeaderCell("Type") { Width = 100 },
                new AhTableHeaderCell { Width = 30 }
            )
        );

        // Rows are collected with their names first, so functions, variables and statements can be
        // merged and sorted together before being added to the table.
        var variableFunctions = new List<(string Name, AhTableRow Row)>();

        foreach (var component in ExtensionsManager.GetComponentsByBaseClass<VariableFunction>())
        {
            // A function counts as an extension when its type lives in any assembly other than the
            // one defining NotifierMan.
            var isExtension = component.ComponentType.Assembly != typeof(Privobex.ProGet.Notifiers.NotifierMan).Assembly;
            // With "custom" every function is skipped. With "everything" all are kept. For null,
            // "" or any other value, only non-extension functions pass.
            if (this.Display != "custom" && (this.Display == "everything" || !isExtension))
            {
                // Functions without a ScriptAlias attribute are never listed.
                var functionName = component.ComponentType.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias;
                if (functionName != null)
                {
                    // Only properties marked as function parameters count, labelled by their
                    // display name or else the property name. For example, two parameters Text and
                    // Count give "Text, Count".
                    var parameters = string.Join(", ", component.ComponentType.GetProperties()
                        .Where(prop => prop.GetCustomAttribute<VariableFunctionParameterAttribute>() != null)
                        .Select(prop => prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name));

                    var prefix = component.ComponentType.IsSubclassOf(typeof(VectorVariableFunction)) ? "@" : "$";
                    // Variadic functions always show "(... [, ...])". With no parameters the
                    // suffix is null, so only the prefix and name appear. A scalar function Foo
                    // with parameter Text renders as "$Foo(Text)".
                    var parmHtml = component.ComponentType.GetCustomAttribute<VariadicVariableFunctionAttribute>() != null
                        ? "(... [, ...])"
                        : string.IsNullOrEmpty(parameters) ? null : $"({parameters})";

                    variableFunctions.Add((
                        functionName,
                        new AhTableRow(
                            prefix + functionName + parmHtml,
                            component.ComponentType.GetCustomAttributes<DescriptionAttribute>().FirstOrDefault()?.Description,
                            isExtension ? "OtterScript" : "Built-in",
                            ""
                        )
                    ));
                }
            }
        }

        // Custom variables are read regardless of Display, so every filter includes them.
        foreach (var variable in Data.DB.Context.Default.Variables_GetVariables())
        {
            // Value type "V" is shown with "@" and "M" with "%". Every other code gets "$".
            var prefix = variable.ValueType_Code == "V" ? "@" : variable.ValueType_Code == "M" ? "%" : "$";

            // Global variables need the configure-ProGet task. Feed variables are also shown to
            // users who can manage variables on that feed.
            var authorized = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet, null);
            if (variable.Feed_Id.HasValue)
                authorized |= WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_ManageVariables, variable.Feed_Id);

            if (authorized)
            {
                // If the feed is not found in the cache, feedName is null and the label becomes
                // "Custom ()".
                var feedName = !variable.Feed_Id.HasValue ? "Global" : FeedCache.GetFeed((FeedId)variable.Feed_Id)?.Feed_Name;

                variableFunctions.Add((
                    variable.Variable_Name,
                    new AhTableRow(
                        new A(EditVariablePage.BuildUrl(variable.Variable_Id), prefix + variable.Variable_Name).ToModalLink(table),
                        !variable.Sensitive_Indicator ? Privobex.PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value) : new I("(hidden)"),
                        "Custom (" + feedName + ")",
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, variable.Variable_Id), "Deleting a custom variable may cause errors in notifiers using them. Are you sure you want to delete this custom variable?")
                            {
                                UpdateOnClose = table
                            })
                    )
                ));
            }
        }

        // The two statement rows are fixed text, added only in the "everything" view.
        if (this.Display == "everything")
        {
            variableFunctions.Add((
                "foreach",
                new AhTableRow(
                    "<% foreach %>",
                    "Iterates a list into a string to allow you to display text such as <% foreach $i in @Range(1,5) %> $i <% } %>",
                    "OtterScript",
                    ""
                )
            ));

            variableFunctions.Add((
                "if",
                new AhTableRow(
                    "<% if %>",
                    "Conditionally displays text such as <% if $PackageProperty(_branch) = master %> production <% } else { %> non-production ($PackageProperty(_branch)) <% } %>",
                    "OtterScript",
                    ""
                )
            ));
        }

        // Sorting uses the bare name, not the displayed text, so "$" and "@" prefixes do not
        // affect order.
        table.Body.Rows.AddRange(variableFunctions.OrderBy(v => v.Name).Select(v => v.Row));
        // This message is used for any empty result, including the built-in and "everything"
        // views.
        if (table.Body.Rows.Count == 0)
            table.AddRow(new AhTableCell("No custom variables found."));

        var cboDisplayFilter = new Select(
            new Option("Built-in & Custom Variables", ""),
            new Option("Custom Variables Only", "custom"),
            new Option("Everything (including OtterScript)", "everything")
        );

        this.HeadContent.Add(
            new SimpleFilter(table) { { "Display", cboDisplayFilter } }
        );

        // The Display select sits in the banner, with a link back to the notifiers list.
        var banner = new SimpleAdministrationBanner(this.Title, new BannerSection("Display:", cboDisplayFilter));
        banner.Add("Notifiers & Webhooks", ListNotifiersPage.BuildUrl());

        this.MainContent.Add(
            banner,
            new ContentContainer(
                InfoBox.Info(
                    this.Title + " can be incorporated into email and webhook templates to reuse notifiers across feeds, extract specific information about packages and vulnerabilities, and create advanced data structures or reports. See ",
                    PrivobexDocsLink.NotifiersAndWebhooksCustom("Customizing Content & Webhooks"),
                    " to learn more.",
                    new ActionButtonContainer(new ButtonLink(EditVariablePage.BuildUrl(null), "Add Custom Variable").ToModalLink()
                    )
                ),
                table
            )
        );
    }

    /// <summary>
    /// The body is empty, and the class has no secured-task attribute. Access to rows and deletion
    /// therefore rests only on the per-variable checks in this class.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// A missing variable returns silently. Otherwise the privilege needed depends on the
    /// variable's scope: configure-ProGet for a global variable, or manage-variables on its feed
    /// for a feed variable. It is checked before the delete runs.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void DeleteVariable(int id)
    {
        var variable = Data.DB.Variables_GetVariable(id);
        if (variable == null)
            return;

        if (!variable.Feed_Id.HasValue)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet, null);
        }
        else
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Feed_ManageVariables, variable.Feed_Id);
        }

        Data.DB.Variables_DeleteVariable(id);
    }
}

/*
 * Lists, as a filterable table, every method in this page's assembly marked with
 * AjaxMethodAttribute, along with its signature and the security, anti-CSRF and license settings
 * that reflection finds on the method and its type. AddContentControlsAsync builds the table and
 * stores it in a field. AddBannerSectionsAsync then binds a filter to that field, so it relies on
 * the content step having run first. The Security and LicenseNotRequired query-string properties
 * decide which rows are rendered. The reflection scan runs again each time the page builds its
 * content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Licensing;
using Privobex.ProGet.WebApplication.WebControls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Reference
{
    [PageTitle("AJAX Handler Report (WIP)")]
    [CanonicalUrl("/reference/ajaxhandlers")]

    internal sealed class AjaxHandlersReportPage : ReportPageBase
    {
        /// <summary>
        /// Set by AddContentControlsAsync and read by AddBannerSectionsAsync, which hands it to the
        /// SimpleFilter; it is null until the content step runs.
        /// </summary>
        private StyledTable ajaxHandlersTable;

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AjaxHandlersReportPage>();
        /// <summary>
        /// Any value other than the six option names matches no case in MatchesSecurityFilter, so
        /// the table would have no rows.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Security { get; set; } = "All";
        /// <summary>
        /// False shows handlers regardless of license; true keeps only methods carrying
        /// LicenseNotRequiredAttribute.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool LicenseNotRequired { get; set; } = false;

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            this.ajaxHandlersTable = this.BuildAjaxHandlersTable();
            content.Controls.Add(this.ajaxHandlersTable);
            return PrivobexLib.NullTask;
        }

        protected override Task<BannerSection[]> AddBannerSectionsAsync()
        {
            // These option names must match the case labels in MatchesSecurityFilter exactly,
            // because the selected text is compared as a plain string.
            var securityList = new Select(
                new[] { "All", "Method", "Type", "TypeScoped", "Manual", "None" }.Select(n => new Option(n))
            );
            // The option values are the strings "false" and "true" so they bind to the bool
            // LicenseNotRequired property.
            var licenseRequiredList = new Select(
                new Option("All", "false"),
                new Option("License Not Required", "true")
            );

            // Keys use nameof so each list is tied to the query-string property of the same name.
            this.HeadContent.Add(new SimpleFilter(this.ajaxHandlersTable){
                { nameof(this.LicenseNotRequired), licenseRequiredList },
                { nameof(this.Security), securityList }
            });

            return Task.FromResult(
                new[]
                {
                    new BannerSection(new Label("Security"), securityList),
                    new BannerSection(new Label("License"), licenseRequiredList),
                }
            );
        }

        private StyledTable BuildAjaxHandlersTable()
        {
            // GetMethods without DeclaredOnly also returns public and protected methods inherited
            // from base classes, so a handler declared on a base type can appear once under each
            // derived type. Rows are ordered by type name only, and within a type they keep
            // whatever order GetMethods returns. The task sequences are lazy queries that re-read
            // attributes each time they are enumerated.
            var handlers = from ajaxClass in base.GetType().Assembly.GetTypes()
                           from method in ajaxClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                           let ajaxattr = method.GetCustomAttribute<AjaxMethodAttribute>()
                           where ajaxattr != null
                           let typeTasks = from a in ajaxClass.GetCustomAttributes(true).OfType<SecuredTaskRequiredAttribute>()
                                           select (ProGetSecuredTask)a.Task
                           let methodTasks = from a in method.GetCustomAttributes(true).OfType<SecuredTaskRequiredAttribute>()
                                             select (ProGetSecuredTask)a.Task
                           let forceManual = method.GetCustomAttribute<ForceManualTaskValidationAttribute>() != null
                           let scopedByFeed = ajaxClass.GetInterface("IScopedByFeed") != null
                           let licenseNotRequired = method.GetCustomAttribute<LicenseNotRequiredAttribute>() != null
                           orderby ajaxClass.Name
                           select new AjaxHandlerInfo()
                           {
                               TypeName = ajaxClass.Name,
                               MethodName = method.Name,
                               ReturnParameter = method.ReturnParameter,
                               Parameters = method.GetParameters(),
                               TypeTasks = typeTasks,
                               MethodTasks = methodTasks,
                               ScopedByFeed = scopedByFeed,
                               ValidateAntiCsrfToken = ajaxattr.ValidateAntiCsrfToken,
                               ForceManualTaskValidation = forceManual,
                               LicenseNotRequired = licenseNotRequired
                           };

            var table = new StyledTable(
                new StyledTableHeaderRow("Handler", "Security", "Other")
            );

            // When the license switch is false the right-hand test passes for every handler. When
            // it is true, only handlers whose own flag is also true pass.
            foreach (var info in handlers.Where(info => MatchesSecurityFilter(info) && (!this.LicenseNotRequired || this.LicenseNotRequired == info.LicenseNotRequired)))
            {
                var methodCell = new StyledTableCell();
                var securityCell = new StyledTableCell();
                var otherCell = new StyledTableCell();
                table.Rows.Add(new StyledTableRow(methodCell, securityCell, otherCell));

                methodCell.Controls.Add(new Div($"{info.TypeName}::{info.MethodName}"));

                methodCell.Controls.Add("(");
                for (var i = 0; i < info.Parameters.Length; i++)
                {
                    if (i > 0)
                        methodCell.Controls.Add(",");

                    var p = info.Parameters[i];
                    // Type names are lowercased short names, so String shows as "string", Int32 as
                    // "int32" and List<T> as "list`1".
                    methodCell.Controls.Add($"{p.ParameterType.Name.ToLower()} {p.Name}");
                }
                methodCell.Controls.Add(") → ");
                // Only Task<T> is unwrapped, so Task<String> renders as "Task<String>". A plain
                // Task shows "Task", and other generic types show raw names such as "List`1".
                if (info.ReturnParameter.ParameterType.IsGenericType && info.ReturnParameter.ParameterType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    methodCell.Controls.Add("Task<", info.ReturnParameter.ParameterType.GetGenericArguments().First().Name, ">");
                }
                else
                {
                    methodCell.Controls.Add(info.ReturnParameter.ParameterType.Name);
                }

                // Precedence is manual, then method tasks, then type tasks, then none, so type
                // tasks are not shown when method tasks exist. The 🍽 suffix marks classes
                // implementing IScopedByFeed.
                if (info.ForceManualTaskValidation)
                {
                    securityCell.Controls.Add(new InfoBlock("Manual Validation") { BlockType = InfoBlockType.Warning, Solid = false });
                }
                else if (info.MethodTasks.Any())
                {
                    securityCell.Controls.Add(
                        new Div(new InfoBlock("Method Tasks", info.ScopedByFeed ? " 🍽" : "") { BlockType = InfoBlockType.Exception, Solid = false }),
                        info.MethodTasks.Select(t => new Div(t))
                    );
                }
                else if (info.TypeTasks.Any())
                {
                    securityCell.Controls.Add(
                        new Div(new InfoBlock("Type Tasks", info.ScopedByFeed ? " 🍽" : "") { BlockType = InfoBlockType.Exception, Solid = false }),
                        info.TypeTasks.Select(t => new Div(t))
                    );
                }
                else
                {
                    securityCell.Controls.Add(new InfoBlock("No Validation") { BlockType = InfoBlockType.Error });
                }

                // This column is independent of the security column and can hold both warnings.
                if (!info.ValidateAntiCsrfToken)
                {
                    otherCell.Controls.Add(new InfoBlock("NoCsrfValidation") { BlockType = InfoBlockType.Warning });
                }
                if (info.LicenseNotRequired)
                {
                    otherCell.Controls.Add(new InfoBlock("LicenseNotRequired") { BlockType = InfoBlockType.Warning });
                }

            };

            return table;
        }
        /// <summary>
        /// The categories follow the same precedence as the security column. A method with both
        /// manual validation and method tasks passes only "Manual" and "All". "TypeScoped" is a
        /// subset of "Type", and "None" selects exactly the rows shown as "No Validation".
        /// </summary>
        private bool MatchesSecurityFilter(AjaxHandlerInfo info)
        {
            switch (Security)
            {
                case "All":
                    return true;
                case "Manual":
                    return info.ForceManualTaskValidation;
                case "Method":
                    return !(info.ForceManualTaskValidation) && info.MethodTasks.Any();
                case "Type":
                    return !(info.ForceManualTaskValidation || info.MethodTasks.Any()) && info.TypeTasks.Any();
                case "TypeScoped":
                    return !(info.ForceManualTaskValidation) && info.ScopedByFeed && info.TypeTasks.Any() && !info.MethodTasks.Any();
                case "None":
                    return !(info.MethodTasks.Any() || info.TypeTasks.Any() || info.ForceManualTaskValidation);
            }
            return false;
        }
    }

    /// <summary>
    /// Holds one report row gathered by reflection. TypeTasks and MethodTasks come from
    /// SecuredTaskRequiredAttribute on the type and the method, cast to ProGetSecuredTask.
    /// </summary>
    public class AjaxHandlerInfo
    {
        public string TypeName { get; set; }
        public string MethodName { get; set; }
        public ParameterInfo ReturnParameter { get; set; }
        public ParameterInfo[] Parameters { get; set; }
        public IEnumerable<ProGetSecuredTask> TypeTasks { get; set; }
        public IEnumerable<ProGetSecuredTask> MethodTasks { get; set; }
        public bool ScopedByFeed { get; set; }
        public bool ValidateAntiCsrfToken { get; set; }
        public bool ForceManualTaskValidation { get; set; }
        public bool LicenseNotRequired { get; set; }
    }

}

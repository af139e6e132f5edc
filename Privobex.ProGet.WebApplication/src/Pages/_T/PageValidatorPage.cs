using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages._T
{
    /// <summary>
    /// No license check, so the page remains reachable when licensing would otherwise block pages.
    /// </summary>
    [LicenseNotRequired]
    [CanonicalUrl("/_t/page-validator")]
    internal sealed class PageValidatorPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientScriptVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }

        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.None; }
        }

        public static string BuildUrl()
        {
            return ProGetPageBase.BuildBaseUrl<PageValidatorPage>();
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Privobex.ProGet.WebApplication.Controls.PageHeading { Title = "Page Validator", Description = "Validates the pages." },
                GetPageValidatorControl(this.Context)
            );
        }

        /// <summary>
        /// Builds one row per concrete page type in this assembly, leaving out this page itself.
        /// </summary>
        private static Control GetPageValidatorControl(HttpContext ctx)
        {
            // Pages without a canonical or regex URL get a random "#" key so they still sort and
            // show up; rows are ordered by URL and then by match expression.
            var pageTypes = 
                from t in typeof(PageValidatorPage).Assembly.GetTypes()
                where !t.IsAbstract && typeof(ProGetPageBase).IsAssignableFrom(t) && t != typeof(PageValidatorPage)
                let canonicalAttribute = t.GetCustomAttribute<CanonicalUrlAttribute>()
                let roUrl = t.GetCustomAttribute<RegexUrlAttribute>()
                select Tuple.Create(
                    canonicalAttribute != null ? canonicalAttribute.CanonicalUrl : (roUrl != null ? roUrl.RootUrl : ("#" + Guid.NewGuid().ToString())),
                    canonicalAttribute == null && roUrl != null ? roUrl.MatchExpression : null, 
                    t
                ) into p
                orderby p.Item1, p.Item2
                select p;

            var table = new StyledTable()
                .AddHeaderRow()
                    .AddHeaderCell("Page")
                    .AddHeaderCell("Mod")
                    .AddHeaderCell("JQ")
                    .AddHeaderCell("Lic")
                    .AddHeaderCell("Sec")
                    .AddHeaderCell("Args")
                    .AddHeaderCell("url")
                ;
            foreach (var p in pageTypes)
            {
                var url = p.Item1;
                var roParent = p.Item2;
                var type = p.Item3;
                    
                table
                    .AddRow()
                    .AddCell(
                        new HyperLink { Text = url, ToolTip = type.FullName, NavigateUrl = url },
                        new HtmlEncodedLiteral(roParent ?? "")
                    )
                    .AddCell(
                        typeof(ProGetModalPageBase).IsAssignableFrom(type)
                            ? Icons.PrivobexLibIcons.F3Silk.Application_view_gallery.Img("Modal")
                            : Icons.PrivobexLibIcons.F3Silk.Page_white.Img("Standard")
                    )
                    .AddCell(
                        GetClientScriptVersionControl(type)
                    )
                    .AddCell(
                        type.GetCustomAttribute<LicenseNotRequiredAttribute>() == null
                            ? Icons.PrivobexLibIcons.F3Silk.Money_dollar.Img("License Check")
                            : Icons.PrivobexLibIcons.F3Silk.Tux.Img("No License Check")
                    )
                    .AddCell(
                        GetSecuredTasksValidationControl(type)
                    )
                    .AddCell(
                        GetArgumentsValidationControl(type)
                    )
                    .AddCell(
                        GetBuildUrlValidationControl(type)
                    )
                ;
            }

            return table;
        }

        private static Control GetClientScriptVersionControl(Type pageType)
        {
            // This looks up a public property by name; if none is found, the cell shows a warning
            // instead of a version.
            var prop = pageType.GetProperty("TargetClientScriptVersion");
            if (prop == null) return Icons.PrivobexLibIcons.F3Silk.Exclamation.Img("No TargetClientScriptVersion property.");
            
            // The target version is read from the getter's IL: the bytes are scanned up to the
            // first ldsfld opcode, and the following four bytes are taken as the field token.
            var body = prop.GetGetMethod().GetMethodBody();
            var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(body.GetILAsByteArray(), false));

            try
            {
                byte b = reader.ReadByte();
                // A byte equal to the opcode may also occur inside an operand; reading past the
                // end throws, and that lands in the catch.
                while (b != System.Reflection.Emit.OpCodes.Ldsfld.Value)
                    b = reader.ReadByte();

                int metadataToken = reader.ReadInt32();
                var fieldInfo = pageType.Module.ResolveField(metadataToken);

                // The static field is read with a null target; any failure in resolving or casting
                // it is reported as failed parsing.
                var targetVer = (ResourceVersion)fieldInfo.GetValue(null);

                return targetVer == Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171
                    ? Icons.PrivobexLibIcons.F3Silk.Accept.Img(targetVer.Version)
                    : Icons.PrivobexLibIcons.F3Silk.Exclamation.Img(targetVer.Version);
            }
            catch
            {
                return Icons.PrivobexLibIcons.F3Silk.Exclamation.Img("Failed parsing IL.");
            }
        }

        private static Control GetSecuredTasksValidationControl(Type pageType)
        {
            try
            {
                // The attributes are enumerated twice, once to count them and once to list them.
                if (GetSecuredTasksRequired(pageType).Count() == 0)
                    return Icons.PrivobexLibIcons.F3Silk.Lock_open.Img("No SecuredTasks Required");

                var lockImg = Icons.PrivobexLibIcons.F3Silk.Lock.Img("SecuredTasks Required");
                var sb = new System.Text.StringBuilder();
                sb.Append("<div style=\"float:right;margin:5px\">");
                foreach (var t in GetSecuredTasksRequired(pageType))
                {
                    lockImg.Icon = Icons.PrivobexLibIcons.F3Silk.Lock;
                    sb.Append(t + "<br />");
                }
                sb.AppendLine("</div>");

                return new Control
                {
                    Controls = 
                    {
                        lockImg, 
                        new LiteralControl(sb.ToString())
                    }
                };
            }
            catch (Exception ex)
            {
                return Icons.PrivobexLibIcons.F3Silk.Exclamation.Img(ex.Message);
            }
        }
        private static IEnumerable<SecuredTask> GetSecuredTasksRequired(Type pageType)
        {
            return pageType.GetCustomAttributes(typeof(SecuredTaskRequiredAttribute),false)
                .Cast<SecuredTaskRequiredAttribute>().Select(a => a.Task);
        }

        private static string GetFriendlyTypeName(Type type)
        {
            Type underlyingType;
            if ((underlyingType = Nullable.GetUnderlyingType(type)) != null)
            {
                return underlyingType.Name + "?";
            }
            else
            {
                return type.Name;
            }
        }

        private static Control GetArgumentsValidationControl(Type pageType)
        {
            try
            {
                var args = Privobex.Web.HttpArgs.HttpArgumentProvider.GetArguments(pageType);

                // argsString stays null when there are no arguments, so "--" is shown in that
                // case.
                string argsString = null;
                foreach (var arg in args)
                    argsString += GetFriendlyTypeName(arg.Value) + " " + arg.Key + "<br />";
                argsString = argsString ?? "--";

                return new Control
                {
                    Controls = 
                    {
                        new LiteralControl { Text = "<div style=\"font-size:80%;\">"}, 
                        new LiteralControl { Text = argsString }, 
                        new LiteralControl { Text = "</div>" }
                    }
                };
            }
            catch (Exception ex)
            {
                return Icons.PrivobexLibIcons.F3Silk.Exclamation.Img(ex.Message);
            }
        }
        private static Control GetBuildUrlValidationControl(Type pageType)
        {
            try
            {
                // Parameter names are compared ordinally, so after the first letter is capitalized
                // the remaining letters must match the argument names exactly.
                var args = Privobex.Web.HttpArgs.HttpArgumentProvider.GetArguments(pageType).ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal);

                var method = pageType.GetMethod("BuildUrl", BindingFlags.Static | BindingFlags.FlattenHierarchy | BindingFlags.Public);
                if (method == null) throw new InvalidOperationException("No BuildUrl method.");
                var methodArgs = method.GetParameters();

                // BuildUrl must take exactly as many parameters as the page declares arguments.
                if (methodArgs.Length != args.Count)
                    throw new InvalidOperationException("Argument hashTableSize mismatch.");

                foreach (var argInfo in methodArgs)
                {
                    Type argType;
                    if (!args.TryGetValue(GetNameFromParameterName(argInfo), out argType))
                        throw new InvalidOperationException("Argument " + argInfo.Name + " not found.");

                    // Types must match exactly; int and int? count as different.
                    if (argInfo.ParameterType != argType)
                        throw new InvalidOperationException("Argument " + argInfo.Name + " is " + GetFriendlyTypeName(argInfo.ParameterType) + " (expected " + GetFriendlyTypeName(argType) + ")");
                }

                return Icons.PrivobexLibIcons.F3Silk.Accept.Img("BuildUrl matches arguments.");
            }
            catch (Exception ex)
            {
                return Icons.PrivobexLibIcons.F3Silk.Exclamation.Img(ex.Message);
            }
        }

        private static string GetNameFromParameterName(ParameterInfo p)
        {
            // A lower-case first letter is capitalized, for example "feedId" becomes "FeedId";
            // other names are used as they are.
            if (char.IsLower(p.Name, 0))
            {
                return char.ToUpper(p.Name[0]) + p.Name.Substring(1);
            }
            return p.Name;
        }
    }
}

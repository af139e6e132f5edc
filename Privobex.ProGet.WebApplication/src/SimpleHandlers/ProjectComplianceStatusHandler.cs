/*
 * Renders a 180-by-20 SVG badge showing the compliance result of a project's build. The project is
 * found by name, and the first build returned for it supplies a result code. That code picks both
 * the colour of the right half and its label.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;
/// <summary>
/// Returns a compliance status badge for a project.
/// </summary>
[CanonicalUrl("/project/status/badge.svg")]
internal sealed class ProjectComplianceStatusHandler : SimpleAsyncHandler
{
    private const string ColorGreen = "#499e8d";
    private const string ColorYellow = "#ee9d66";
    private const string ColorRed = "#de5948";

    /// <summary>
    /// {0} fills the right half, spanning x 90–180. {1} is drawn twice, once as a shadow offset by
    /// one pixel. Because string.Format reads this template, it must contain no braces other than
    /// these two placeholders.
    /// </summary>
    private const string SvgTemplate = @"<svg id=""proget-project-badge"" xmlns=""http://www.w3.org/2000/svg"" width=""180"" height=""20"">
  <linearGradient id=""b"" x2=""0"" y2=""100%"">
    <stop offset=""0"" stop-color=""#bbb"" stop-opacity="".1""/>
    <stop offset=""1"" stop-opacity="".1""/>
  </linearGradient>
  <mask id=""a"">
    <rect width=""180"" height=""20"" rx=""3"" fill=""#fff""/>
  </mask>
  <g mask=""url(#a)"">
    <path fill=""#555"" d=""M0 0h90v20H0z""/>
    <path fill=""{0}"" d=""M90 0h180v20H90z""/>
    <path fill=""url(#b)"" d=""M0 0h180v20H0z""/>
  </g>
  <g fill=""#fff"" text-anchor=""middle"" font-family=""DejaVu Sans,Verdana,Geneva,sans-serif"" font-size=""11"">
    <text x=""45"" y=""15"" fill=""#010101"" fill-opacity="".3"">ProGet SCA</text>
    <text x=""45"" y=""14"">ProGet SCA</text>
    <text x=""135"" y=""15"" fill=""#010101"" fill-opacity="".3"">{1}</text>
    <text x=""135"" y=""14"">{1}</text>
  </g>
</svg>";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "image/svg+xml; charset=utf-8";

        // A missing projectName, like an unknown project, answers 404.
        var projectName = context.Request.QueryString["projectName"] ?? throw new HttpException(404, "Project not found.");

        var project = await Projects_GetProjectAsync(null, System.Uri.UnescapeDataString(projectName)) ?? throw new HttpException(404, "Project not found.");
        // Only the first build in the returned list is used.
        var builds = await Projects_GetBuildsAsync(project.Project_Id, YNIndicator.No, null, null, 1);
        var build = builds.FirstOrDefault();

        context.Response.Write(string.Format(
            SvgTemplate,
            build?.LastAnalyzed_Result_Code switch {
                null => ColorYellow,
                "N" => ColorRed,
                "W" => ColorYellow,
                "E" => ColorRed,
                "I" => ColorRed,
                _ => ColorGreen
            },
            build?.LastAnalyzed_Result_Code == null ? "Not analyzed" : PackageAnalysisResults.GetName(build.LastAnalyzed_Result_Code)
        ));
    }
}

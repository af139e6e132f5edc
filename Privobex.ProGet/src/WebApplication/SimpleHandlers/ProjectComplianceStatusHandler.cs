/*
 * Returns an SVG badge showing the latest analysis result for a named project's build. The
 * projectName query value is unescaped and looked up, and a missing name or unknown project
 * answers 404. The right half of the badge is coloured by the result code and labelled with its
 * name. The label reads "Not analyzed" when there is no build or the build has no result. The
 * Access-Control-Allow-Origin header lets pages on any origin fetch the image.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/project/status/badge.svg")]
internal sealed class ProjectComplianceStatusHandler : SimpleAsyncHandler
{
    private const string ColorGreen = "#499e8d";
    private const string ColorYellow = "#ee9d66";
    private const string ColorRed = "#de5948";

#pragma warning disable ED0009
    /// <summary>
    /// Placeholder {0} is the fill colour of the right half, and {1} is the label text. The label
    /// is drawn twice, with a one-pixel offset that acts as a shadow.
    /// </summary>
    private const string SvgTemplate = """
        <svg id="proget-project-badge" xmlns="http://www.w3.org/2000/svg" width="180" height="20">
          <linearGradient id="b" x2="0" y2="100%">
            <stop offset="0" stop-color="#bbb" stop-opacity=".1"/>
            <stop offset="1" stop-opacity=".1"/>
          </linearGradient>
          <mask id="a">
            <rect width="180" height="20" rx="3" fill="#fff"/>
          </mask>
          <g mask="url(#a)">
            <path fill="#555" d="M0 0h90v20H0z"/>
            <path fill="{0}" d="M90 0h180v20H90z"/>
            <path fill="url(#b)" d="M0 0h180v20H0z"/>
          </g>
          <g fill="#fff" text-anchor="middle" font-family="DejaVu Sans,Verdana,Geneva,sans-serif" font-size="11">
            <text x="45" y="15" fill="#010101" fill-opacity=".3">ProGet SCA</text>
            <text x="45" y="14">ProGet SCA</text>
            <text x="135" y="15" fill="#010101" fill-opacity=".3">{1}</text>
            <text x="135" y="14">{1}</text>
          </g>
        </svg>
        """;
#pragma warning restore ED0009

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "image/svg+xml; charset=utf-8";
        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");

        var projectName = context.Request.QueryString["projectName"] ?? throw new HttpException(404, "Project not found.");
        var project = await DB.Projects_GetProjectAsync(null, Uri.UnescapeDataString(projectName)).ConfigureAwait(false) ?? throw new HttpException(404, "Project not found.");
        // Only the first build returned is used. When there are none, lastBuild is null and the
        // badge shows the not-analyzed state.
        var lastBuild = (await DB.Projects_GetBuildsAsync(project.Project_Id, false, pageSize:1).ConfigureAwait(false)).FirstOrDefault();

        context.Response.Write(string.Format(
            SvgTemplate,
            lastBuild?.LastAnalyzed_Result_Code switch
            {
                null => ColorYellow,
                "N" => ColorRed,
                "W" => ColorYellow,
                "E" => ColorRed,
                "I" => ColorRed,
                _ => ColorGreen
            },
            lastBuild?.LastAnalyzed_Result_Code == null ? "Not analyzed" : PackageAnalysisResults.GetName(lastBuild.LastAnalyzed_Result_Code)
        ));
    }
}

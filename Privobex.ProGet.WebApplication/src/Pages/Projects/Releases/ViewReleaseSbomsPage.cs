/*
 * Lists the SBOM files uploaded for one project release, newest first, each with a download link,
 * its format and a delete button. Each download link points at the DownloadSbom Ajax method and
 * carries the SBOM id in the query string. That method loads the SBOM again by id and sets the
 * content type and file name from its format code. It then writes the stored bytes either
 * unchanged or decompressed, depending on whether the client accepts Brotli.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    using Web = Privobex.Web;

    [PageTitle("View Release SBOMs")]
    [CanonicalUrl("/projects/release/sboms")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageProjects)]
    internal sealed class ViewReleaseSbomsPage : ReleasePageBase
    {
        public static string BuildUrl(int projectReleaseId)
        {
            return HttpArgumentProvider.BuildUrl<ViewReleaseSbomsPage>(
                Arg("ProjectReleaseId", projectReleaseId)
            );
        }

        protected override void CreateChildControlsInternal(ContentContainer content)
        {
            // Sorted by upload date in descending order, so the latest upload is the first row.
            var sboms = DB.Projects_GetSboms(this.ProjectReleaseId).OrderByDescending(s => s.Upload_Date);

            var table = new AhTable(new AhTableHeaderRow(
                "Uploaded Date", "File Type", new AhTableHeaderCell())
            )
            {
                ID = "sboms"
            };

            foreach (var sbom in sboms)
            {
                // The download link carries the SBOM id as the "id" argument that DownloadSbom
                // parses. The delete modal is bound to this table, so closing it updates the list.
                table.AddRow(
                    new AhTableRow(
                       new PopupHyperlink(Ajax.GetUrl((Func<AhHttpContext, Task>)DownloadSbom) + $"?id={sbom.ProjectReleaseSbom_Id}", Web.Controls.WUtil.FormatUtcDateTime(sbom.Upload_Date, DateTimeFormat.Full)),
                       sbom.Format_Code switch
                       {
                           "X" => "XML",
                           "J" => "JSON",
                           _ => "unknown"
                       },
                       new AhTableCell(new SmallDeleteButton(DeleteSbomPage.BuildUrl(sbom.ProjectReleaseSbom_Id))
                            .ToModalLink(table))
                    )
                );
            }

            // When the release has no SBOMs, a placeholder row spanning all three header columns
            // is shown.
            if (table.Body.Rows.Count == 0)
            {
                table.AddRow(
                    new AhTableRow(
                        new AhTableCell(
                            new I("There are no SBOM files to show.")
                        )
                        {
                            ColumnSpan = 3
                        }
                    )
                );
            }

            content.Controls.Add(table);
        }
        /// <summary>
        /// Adds the "Upload SBOM" action, opened as a modal, to the page's button links.
        /// </summary>
        protected override IList<A> GetMultiButtonLinks()
        {
            var list = new List<A>();
            list.Add(
                new A(ImportSbomPage.BuildUrl(), "Upload SBOM")
                    .ToModalLink()
            );
            return list;
        }

        /// <summary>
        /// Requires the ManagePackages task, which differs from the ManageProjects task on the page
        /// itself. A missing, non-numeric or unknown id ends in InvalidOperationException.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
        public static async Task DownloadSbom(AhHttpContext context)
        {
            if (int.TryParse(context.Request.QueryString["id"], out var id))
            {
                var sbom = await DB.Projects_GetSbomAsync(id);
                if(sbom == null)
                    throw new InvalidOperationException("Cannot find Software Bill Of Materials");

                // Codes "X" and "J" map to XML and JSON. Any other code falls back to text, both
                // for the content type and for the filename header.
                context.Response.ContentType = sbom.Format_Code switch
                {
                    "X" => "application/xml",
                    "J" => "application/json",
                    _ => "application/text"
                };

                context.Response.AddHeader("filename", sbom.Format_Code switch
                {
                    "X" => "sbom.xml",
                    "J" => "sbom.json",
                    _ => "sbom.txt"
                });

                // For clients that accept Brotli, the stored bytes are written unchanged and
                // marked with Content-Encoding br so the client decodes them. Content-Length is
                // therefore the stored length.
                if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Brotli))
                {
                    context.Response.AppendHeader("Content-Encoding", "br");
                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", sbom.OriginalSbom_Bytes.Length.ToString());
                    await context.Response.OutputStream.WriteAsync(sbom.OriginalSbom_Bytes, context.CancellationToken);
                }
                else
                {
                    // For other clients, the bytes are run through Brotli decompression while they
                    // are copied to the response. This means the stored form is Brotli-compressed.
                    // No Content-Length is set on this path.
                    using var input = new System.IO.MemoryStream(sbom.OriginalSbom_Bytes, false);
                    using var brotli = new System.IO.Compression.BrotliStream(input, System.IO.Compression.CompressionMode.Decompress);
                    await brotli.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot find Software Bill Of Materials");
            }
        }

        /// <summary>
        /// Adds this page's stylesheet to its client resources.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new StylesheetResource("/pages/projects/releases/listreleasesbomspage.cs.css"));
        }
    }
}

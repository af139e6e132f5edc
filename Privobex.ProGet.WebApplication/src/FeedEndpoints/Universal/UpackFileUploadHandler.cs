/*
 * Receives universal package files into a temporary area of the feed named by the query string,
 * one file per request. Before completion, each request streams one file, named by qqpath and
 * qqfilename, into temporary storage for the given group, name and version. Once UploadComplete is
 * set, the temporary files are assembled into the package and then removed. Failures are logged
 * and returned to the client as an unsuccessful response carrying the exception message, instead
 * of being thrown. Publishing privileges are checked through IPrivilegesValidator.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib.AhFileUploader;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.UPack;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Universal;

[CanonicalUrl("/handlers/upack-file-uploader")]
internal class UpackFileUploadHandler : AhUploadHandlerBase, IPrivilegesValidator
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Group { get; set; }

    [QueryStringArgument]
    public string Name { get; set; } = null!;

    [QueryStringArgument]
    public string Version { get; set; } = null!;

    protected override async Task<FineUploaderResponse> ProcessUploadAsync(AhHttpContext context)
    {
        if (this.UploadComplete)
        {
            try
            {
                using var universalFeed = UniversalFeed.GetUniversalFeed(this.FeedId);
                // Assembly must come before the delete. If assembly throws, the delete is skipped
                // and the temporary files remain.
                await universalFeed.AssembleTempPackageAsync(this.Group, this.Name, UniversalPackageVersion.Parse(this.Version), context.CancellationToken);
                await universalFeed.DeleteTempPackageAsync(this.Group, this.Name, UniversalPackageVersion.Parse(this.Version), context.CancellationToken);

                return new FineUploaderResponse { success = true };
            }
            catch (Exception ex)
            {
                Diagnostics.Logger.Log(Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex.Message, "UpackEditor", ex.ToString(), ex);

                return new FineUploaderResponse
                {
                    success = false,
                    error = ex.Message
                };
            }
        }
        else
        {
            using var universalFeed = UniversalFeed.GetUniversalFeed(this.FeedId);
            
            try
            {
                // The version string is parsed on every request, so a malformed version ends up as
                // an error response. The raw request body stream is passed to the feed as the
                // file's content.
                await universalFeed.UploadFilesToTempAsync(this.Group, this.Name, UniversalPackageVersion.Parse(this.Version), this.qqpath, this.qqfilename, context.Request.GetBufferlessInputStream(), context.CancellationToken);
                return new FineUploaderResponse { success = true };
            }
            catch (Exception ex)
            {
                Diagnostics.Logger.Log(Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex.Message, "UpackEditor", ex.ToString(), ex);

                return new FineUploaderResponse
                {
                    success = false,
                    error = ex.Message
                };
            }
        }
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Every upload request, whether it is a single file or the completion step, requires the
        // publish privilege on the feed given by FeedId.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.PublishPackages, this.FeedId);
    }
}

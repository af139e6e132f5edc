/*
 * Handles package pushes. It authenticates the caller and requires the AddPackage privilege, with
 * a different message for anonymous callers. It accepts exactly one posted file and installs it
 * into the feed, answering 201. Users without the BypassPackagingProcess privilege get the Package
 * install option added. Known install failures map to 403 or 400, and any other exception reaches
 * the dispatcher as a 500.
 */
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    internal static partial class NuGetApi
    {
        private static class PutHandler
        {
            public static async Task ProcessPutRequestAsync(HttpContext context, RequestData urlData)
            {
                AuthenticateUser(context, urlData);

                // The anonymous message explains how to publish by sending "name:pass" as the API
                // key, which AuthenticateUser accepts when integrated authentication is off and
                // the feed has no key.
                if (!WebUserContext.IsAuthorizedForTask(IndividualFeedRolePrivileges.AddPackage, urlData.Feed.Feed_Id))
                    throw new HandlerException(
                        HttpStatusCode.Forbidden, 
                        WebUserContext.IsAnonymous 
                            ? "You are not authorized to add a package to this feed. By default, ProGet is not configured to allow unauthenticated users to publish packages to a feed. You will need to either authenticate (by using \"name:pass\" as your API Key) or give the Anonymous User the Feeds_AddPackage privilege." 
                            : $"You are not authorized to add a package to this feed because the user {WebUserContext.UserInfo.Name} does not have the Feeds_AddPackage privilege."
                    );

                var files = context.GetPostedFiles();
                // Zero files, or more than one, is rejected with 400.
                if (files.Count != 1)
                    throw new HandlerException(HttpStatusCode.BadRequest, "There must be exactly one package.");

                using (var inputStream = files[0].InputStream)
                {
                    try
                    {
                        using (var feed = new NuGetFeed(urlData.Feed))
                        {
                            var options = InstallPackageOptions.None;
                            // With the bypass privilege the options stay None; without it, the
                            // Package flag is set.
                            if (!WebUserContext.IsAuthorizedForTask(IndividualFeedRolePrivileges.BypassPackagingProcess, urlData.Feed.Feed_Id))
                                options |= InstallPackageOptions.Package;

                            await feed.InstallPackageAsync(inputStream, options);
                        }
                    }
                    catch (PackageAlreadyExistsException ex)
                    {
                        // An existing version maps to 403. A note about symbol packages is added
                        // when the exception reports a symbol mismatch.
                        var messageBuilder = new System.Text.StringBuilder();

                        messageBuilder.AppendFormat("The package {0}.{1} already exists and the user {2} does not have the Feeds_OverwritePackage privilege.", ex.PackageId, ex.PackageVersion, WebUserContext.UserInfo.Name);

                        if (ex.PackageSymbolMismatch)
                        {
                            messageBuilder.Append(" If you are trying to push a symbol package, note that ProGet only requires the symbol package to be pushed; there is no need for a package with no symbols. See http://docs.example/support/kb/1036/using-progets-symbol-server for more information.");
                        }

                        throw new HandlerException(HttpStatusCode.Forbidden, messageBuilder.ToString());
                    }
                    catch (InvalidPackageException ex)
                    {
                        // Validation failures map to 400 and keep the validator's message.
                        throw new HandlerException(HttpStatusCode.BadRequest, "Package validation failed: " + ex.Message);
                    }
                }

                // Reached only when installation succeeded.
                context.Response.StatusCode = 201;
            }
        }
    }
}

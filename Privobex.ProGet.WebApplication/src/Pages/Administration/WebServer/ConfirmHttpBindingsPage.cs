/*
 * Shows a modal confirmation page for new HTTP/HTTPS bindings. BuildUrl packs the chosen settings
 * into query-string arguments, and these bind back to the properties when the page loads.
 * CreateChildControls adds a warning with netsh commands when a hostname or a port at or below
 * 1024 is chosen, then a restart notice and Save/Cancel buttons. Save writes the binding URLs to
 * the config file and starts a shutdown so the server restarts on them. If writing the file throws
 * UnauthorizedAccessException, a hidden error box is shown instead.
 */
using Privobex.Configuration;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.WebServer;

[ModalPage]
[CanonicalUrl("/administration/web-server/edit-bindings/confirm")]
[PageTitle("Edit HTTP/HTTPS Bindings")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ConfirmHttpBindingsPage : ProGetSimplePage
{
    /// <summary>
    /// Only the two enabled flags are required; unset ports fall back to 8624 for HTTP and 8625 for
    /// HTTPS wherever they are read.
    /// </summary>
    [QueryStringArgument]
    public bool HttpEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? HttpHostname { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? HttpPort { get; set; }
    [QueryStringArgument]
    public bool HttpsEnabled { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? HttpsHostname { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? HttpsPort { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool? HttpsRedirection { get; set; }

    /// <summary>
    /// nameof keeps each query key identical to its bound property, so renaming a property cannot
    /// break the round trip.
    /// </summary>
    public static string BuildUrl(
        bool httpEnabled,
        bool httpsEnabled,
        string? httpHostname = null,
        int? httpPort = null,
        string? httpsHostname = null,
        int? httpsPort = null,
        bool? httpsRedirection = null
    ) => HttpArgumentProvider.BuildUrl<ConfirmHttpBindingsPage>(
        Arg(nameof(HttpEnabled), httpEnabled),
        Arg(nameof(HttpHostname), httpHostname),
        Arg(nameof(HttpPort), httpPort),
        Arg(nameof(HttpsEnabled), httpsEnabled),
        Arg(nameof(HttpsHostname), httpsHostname),
        Arg(nameof(HttpsPort), httpsPort),
        Arg(nameof(HttpsRedirection), httpsRedirection)
    );
    protected override void CreateChildControls()
    {
        // A protocol counts only when enabled. For example, HTTP enabled with port 80 gives 80 <=
        // 1024, so this is true; an unset port reads as 8624 and does not count.
        bool lowPort = (this.HttpEnabled && this.HttpPort.GetValueOrDefault(8624) <= 1024)
            || (this.HttpsEnabled && this.HttpsPort.GetValueOrDefault(8625) <= 1024);
        bool hostnameBinding = (this.HttpEnabled && this.HttpHostname != "*")
            || (this.HttpsEnabled && this.HttpsHostname != "*");

        if (hostnameBinding | lowPort)
        {
            var info = InfoBox.Warning(
                new H2("Server Configuration Required")
            );

            // Only one explanation is added: the hostname message wins when both conditions hold.
            if (hostnameBinding)
            {
                info.Controls.Add(
                    new P("When binding to a hostname, you'll need to add a manual binding prior to saving this configuration.")
                );
            }
            else if (lowPort)
            {
                info.Controls.Add(
                    new P("When binding to a port below 1024, you'll need to either run the ProGet Web Server as an administrator account or add a manual binding prior to saving this configuration.")
                );
            }

            // The command list and the netsh hints are added for either condition.
            info.Controls.Add(
                new P(
                    "To add the bindings, run:",
                    new Pre(GetBindingCommands())
                ),
                new P(
                    "To see a list of bindings or delete them, you can use the ",
                    new Element("code", "netsh http show"),
                    " and ",
                    new Element("code", "netsh http delete"),
                    " commands."
                )
            );

            this.MainContent.Add(info);
        }

        // Created hidden here and captured by the Save callback, which makes it visible when the
        // config file cannot be written.
        var unauthorizedAccessWarning = new InfoBox(
            InfoBoxType.Error,
            new H2("Unauthorized Access: Configuration not saved"),
            new P("The Integrated Web Server does not have write access to the ProGet.config file.  Please add the modify permission and try again.")
        )
        {
            Visible = false
        };

        this.MainContent.Add(
            unauthorizedAccessWarning,
            new InfoBox(
                InfoBoxType.Notification,
                new P(
                    "Saving this configuration will cause the web server to automatically restart and bind to the new configuration. Errors during binding may cause the web server to not start, and require you to log-in to the server to resolve. See ",
                    PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"),
                    " to learn more."
                ),
                new P(new B("Are you sure you want to save this configuration?"))
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Save",
                    async () =>
                    {
                        var urls = new List<string>();
                        if (this.HttpEnabled)
                        {
                            urls.Add($"http://{(string.IsNullOrEmpty(HttpHostname) ? "*" : HttpHostname)}:{HttpPort.GetValueOrDefault(8624)}");
                        }

                        if (this.HttpsEnabled)
                        {
                            urls.Add($"https://{(string.IsNullOrEmpty(HttpsHostname) ? "*" : HttpsHostname)}:{HttpsPort.GetValueOrDefault(8625)}");
                        }

                        try
                        {
                            // we have to save the config here so that the new binding is there when the web server is restarted
                            SharedConfig.UpdateConfigFile(file => file.WebServerUrls = urls);
                            // A missing redirection argument is treated as false.
                            ProGetConfig.Web.UseHttpsRedirection = this.HttpsRedirection ?? false;

                            // Initialize runs again after the file update, both here and in the
                            // failure path.
                            SharedConfig.Initialize();

                            // Shutdown starts before the modal closes, and the one-second delay
                            // runs between the two.
                            AhHostingEnvironment.InitiateShutdown();

                            await Task.Delay(TimeSpan.FromSeconds(1));

                            this.CloseModalWindow();
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // The modal stays open with the error box visible, so the user can fix
                            // the file permissions and press Save again.
                            SharedConfig.Initialize();
                            unauthorizedAccessWarning.Visible = true;
                        }
                    }),
                new CloseModalButtonLink("Cancel")
            )
        );

        // A local iterator that runs only when the Pre control enumerates it. The account name
        // gets a domain prefix and a backslash when a domain is present, for example "CORP" and
        // "svc" give CORP\svc.
        IEnumerable<string> GetBindingCommands()
        {
            var userDomainName = Environment.UserDomainName == null
                ? null
                : Environment.UserDomainName + "\\";

            string accountName = userDomainName + Environment.UserName;

            // Uses the same test as the low-port and hostname checks above, so a urlacl line
            // appears only when the warning would have flagged HTTP.
            if (this.HttpEnabled
                && (this.HttpPort.GetValueOrDefault(8624) <= 1024 || this.HttpHostname != "*"))
            {
                yield return $"netsh http add urlacl url=http://{this.HttpHostname}:{this.HttpPort}/ user=\"{accountName}\"\n";
            }

            if (this.HttpsEnabled)
            {
                if (this.HttpsPort.GetValueOrDefault(8625) <= 1024 || this.HttpsHostname != "*")
                {
                    yield return $"netsh http add urlacl url=https://{this.HttpsHostname}:{this.HttpsPort}/ user=\"{accountName}\"\n";
                }

                // sslcert is emitted only for a non-wildcard HTTPS hostname. The configured
                // certificate is loaded to read its thumbprint and disposed when the iterator
                // ends. The tripled braces print literal braces around a GUID that is new on every
                // render.
                if (this.HttpsHostname != "*")
                {
                    using var certificate = Privobex.Web.AhWebHost.LoadCertificate(SharedConfig.WebServerCertificate);
                    yield return $"netsh http add sslcert hostnameport={this.HttpsHostname}:{this.HttpsPort} certhash={certificate.Thumbprint} certstorename={SharedConfig.WebServerCertificate.Store} appid={{{Guid.NewGuid()}}}";
                }
            }
        }
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/webserver/confirmhttpbindingspage.cs.css"));
    }
}

/*
 * Renders the administration page that summarizes the web server's request throttling, request
 * logging, HTTP/HTTPS bindings and TLS certificate, and hosts a modal page for editing throttling
 * and logging. CreateChildControls reads the shared configuration once, splits the configured URLs
 * into HTTP and HTTPS lists, and checks the certificate before building anything. The lists, the
 * invalid flag and the error list then go to the helper methods that build the binding and
 * certificate cells. Query-string overrides can replace the detected operating system and
 * high-availability or load-balancing state. The nested modal page writes its values back and
 * restarts the process.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using static Privobex.Web.Controls.AhControls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.WebServer;

using Web = Privobex.Web;

[Privobex.Web.PageFree.CanonicalUrl("/administration/web-server/http-settings")]
[Privobex.Web.PageFree.PageTitle("HTTP/S & Certificate Settings")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfig)]
[SandboxProhibited]
internal sealed partial class HttpSettingsPage : ProGetSimplePage
{
    /// <summary>
    /// When present in the query string, this overrides the high-availability or load-balancing
    /// state that CreateChildControls would otherwise take from licensing and service
    /// configuration.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public bool? HaLbEnabled { get; set; }

    /// <summary>
    /// When present in the query string, this overrides operating system detection in
    /// CreateChildControls. For example, IsLinux=false on a Linux host still shows the bindings
    /// edit link.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public bool? IsLinux { get; set; }

    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<HttpSettingsPage>();
    /// <summary>
    /// Shown in the banner only when the certificate is flagged as self-signed. That check runs
    /// before the invalid-certificate check, so at most one of the two warnings appears.
    /// </summary>
    public static InfoBox GetSelfSignedWarningInfoBox() => InfoBox.Warning(
            new SimpleHtml.H2("ProGet is using a Self-signed Certificate"),
            new SimpleHtml.P("This means that clients (i.e. browsers and command-line tools) will give certificate errors when connecting over HTTPS, unless the certificate is installed on each client computer. ", "You should consider switching to an issued certificate. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
        );
    public static InfoBox GetInvalidCertWarningInfoBox() => InfoBox.Warning(
            new SimpleHtml.H2("ProGet's is using an Invalid Certificate"),
            new SimpleHtml.P("ProGet is currently using an invalid certificate; this will lead to errors in most clients (i.e. browsers and command-line tools) that connect over HTTPS. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
        );

    /// <summary>
    /// Builds the banner and a two-column layout: server and logging status on the left, bindings
    /// and certificate on the right. Every value is read from configuration when the page is built,
    /// so changes appear only after a reload.
    /// </summary>
    protected override void CreateChildControls()
    {
        var bannerRight = new ContentContainer();
        this.MainContent.Add(new SimpleAdministrationBanner(this.Title), bannerRight);

        // An explicit query value wins. Null falls back to runtime detection. For example, null on
        // Linux gives true and false on Linux gives false.
        var isLinux = (this.IsLinux == null && OperatingSystem.IsLinux()) || this.IsLinux == true;
        // Same pattern as isLinux. With no query value, a load-balanced-only license or high
        // availability mode turns this on.
        var haLbEnabled = (this.HaLbEnabled == null && (ProGet.Licensing.LicensingInformation.IsLoadBalancedOnlyEdition || ProGetConfig.Service.HighAvailabilityMode)) ||
                          this.HaLbEnabled == true;
        // Each configured URL goes to exactly one list by its IsHttps flag. Only these lists reach
        // the helper methods.
        var httpBindings = SharedConfig.WebServerUrls23.Where(u => !u.IsHttps)
                                       .ToList();
        var httpsBindings = SharedConfig.WebServerUrls23.Where(u => u.IsHttps)
                                        .ToList();
        
        var certificateGeneratedByProGet = false;
        Element? errors = null;
        // The && short-circuits, so with no certificate configured the check is skipped, errors
        // stays null and the certificate counts as valid.
        var certificateInvalid = SharedConfig.WebServerCertificate != null && IsCertificateInvalid(out errors);

        // The two warnings are mutually exclusive, and the self-signed one takes precedence.
        if (certificateGeneratedByProGet)
        {
            bannerRight.Controls.Add(GetSelfSignedWarningInfoBox());
        }
        else if (certificateInvalid)
        {
            bannerRight.Controls.Add(GetInvalidCertWarningInfoBox());
        }

        // The setting is a nullable bool, so an unset value counts as disabled.
        var enableRequestLogging = SharedConfig.EnableRequestLogging == true;
        
        bannerRight.Controls.Add
        (
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading("Web Server Configuration", new SimpleHtml.A(ConfigureWebServerPage.BuildUrl(), "edit").ToModalLink()),
                    new InfoBox(
                        InfoBoxType.Information,
                        new SimpleHtml.P($"ProGet is configured to use the ", new SimpleHtml.B("Integrated Web Server.")),
                        new SimpleHtml.P($"Requests are currently throttled with a {ProGetConfig.Web.ConcurrentRequestLimit} request limit queue.")
                        {
                            Visible = ProGetConfig.Web.ConcurrentRequestLimit is > 0
                        },
                        new SimpleHtml.P("HTTP/S Bindings can not be through the web UI on Linux.  To configure settings on Linux, see our ", PrivobexDocsLink.LinuxDocker("Linux installation guide"), " for more information.")
                        {
                            Visible = isLinux
                        }
                    ),
                    new InfoBox(
                        enableRequestLogging ? InfoBoxType.Success : InfoBoxType.Information,
                        new SimpleHtml.P("HTTP request logging is currently ", new SimpleHtml.B(enableRequestLogging ? "enabled" : "disabled"), "."),
                        new SimpleHtml.Div("Logs are stored at: ", new SimpleHtml.I(SharedConfig.GetRequestLoggingDirectory()))
                        {
                            // The log directory line appears only while logging is on.
                            // GetRequestLoggingDirectory is still called when it is hidden.
                            Visible = enableRequestLogging
                        }
                    )
                ),
                new TitledContainer(
                    new TitledContainerHeading("HTTP/S Bindings", new SimpleHtml.A(EditHttpBindingsPage.BuildUrl(), "edit")
                    {
                        Visible = !isLinux
                    }.ToModalLink(true)),
                    MakeBindingsTable(haLbEnabled, httpBindings, httpsBindings),
                    new AhTable(
                        new AhTableRow("HTTP Binding", MakeHttpBinding(httpBindings)),
                        new AhTableRow("HTTPS Binding", MakeHttpsBinding(httpsBindings)),
                        new AhTableRow("Certificate", MakeCertificateCell(httpsBindings, certificateGeneratedByProGet, certificateInvalid, errors))
                    )
                    {
                        // In high-availability or load-balanced setups the whole binding and
                        // certificate table is hidden, leaving only the warning from
                        // MakeBindingsTable.
                        Classes = { "bindings-table" },
                        Visible = !haLbEnabled
                    }
                )
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Web.ClientResources.StylesheetResource("Pages/Administration/WebServer/HttpSettingsPage.cs.css"));
    }

    /// <summary>
    /// Checks that the private key is actually usable by running a round trip with it. RSA keys
    /// encrypt and then decrypt a short UTF-8 string, and DSA or ECDsa keys sign it and verify the
    /// signature with SHA-256. Any other non-null key passes without a test, and a null key returns
    /// false. The using statement disposes the key the delegate returned. Any exception from the
    /// crypto calls reaches the caller.
    /// </summary>
    internal static bool CanCertificateBeLoaded(Func<AsymmetricAlgorithm?> getPrivateKeyFunc)
    {
        using var privateKey = getPrivateKeyFunc();

        if (privateKey is RSA rsa)
        {
            var testDataBytes = PrivobexLib.UTF8Encoding.GetBytes("Test");
            var testDataBytesEncrypted = rsa.Encrypt(testDataBytes, RSAEncryptionPadding.Pkcs1);
            var testDataBytesDecrypted = rsa.Decrypt(testDataBytesEncrypted, RSAEncryptionPadding.Pkcs1);
            // True only if the decrypted bytes decode back to the same text, which proves the
            // private half matches the public half.
            return PrivobexLib.UTF8Encoding.GetString(testDataBytesDecrypted) == "Test";
        }

        if (privateKey is DSA dsa)
        {
            var testDataBytes = PrivobexLib.UTF8Encoding.GetBytes("Test");
            var signedData = dsa.SignData(testDataBytes, HashAlgorithmName.SHA256);
            var validateSignature = dsa.VerifyData(testDataBytes, signedData, HashAlgorithmName.SHA256);
            return validateSignature;
        }

        if (privateKey is ECDsa ecdsa)
        {
            var testDataBytes = PrivobexLib.UTF8Encoding.GetBytes("Test");
            var signedData= ecdsa.SignData(testDataBytes, HashAlgorithmName.SHA256);
            var validateSignature= ecdsa.VerifyData(testDataBytes, signedData, HashAlgorithmName.SHA256);
            return validateSignature;
        }

        // Reached only for key types other than RSA, DSA and ECDsa, or for no key at all.
        return privateKey != null;
    }
    
    /// <summary>
    /// Lists every plain HTTP URL, one div each. A host name of "*" is labeled as listening on any
    /// host, and the HTTPS arrow follows the global redirection setting rather than anything on the
    /// binding.
    /// </summary>
    private static AhTableCell MakeHttpBinding(List<WebServerUrlInfo> httpBindings)
    {
        if (httpBindings.Count == 0)
        {
            var disabledCell = new AhTableCell(new InfoBlock("HTTP binding is disabled")
            {
                BlockType = InfoBlockType.Disabled,
                Solid = false
            });
            // The disabled notice spans both columns.
            disabledCell.ColumnSpan = 2;
            return disabledCell;
        }

        return new AhTableCell(httpBindings.Select(b => new SimpleHtml.Div(
            b.Url,
            new SimpleHtml.I(" (listen on any host name)")
            {
                Visible = b.HostName == "*"
            },
            new SimpleHtml.I(" → HTTPS")
            {
                Visible = ProGetConfig.Web.UseHttpsRedirection
            }
        )));
    }

    /// <summary>
    /// Same layout as MakeHttpBinding but without the redirection marker, since that applies only
    /// to plain HTTP.
    /// </summary>
    private static AhTableCell MakeHttpsBinding(List<WebServerUrlInfo> httpsBindings)
    {
        if (httpsBindings.Count == 0)
        {
            var disabledCell = new AhTableCell(new InfoBlock("HTTPS binding is disabled")
            {
                BlockType = InfoBlockType.Disabled,
                Solid = false
            });
            disabledCell.ColumnSpan = 2;
            return disabledCell;
        }

        return new AhTableCell(httpsBindings.Select(b => new SimpleHtml.Div(
            b.Url,
            new SimpleHtml.I(" (listen on any host name)")
            {
                Visible = b.HostName == "*"
            }
        )));
    }

    /// <summary>
    /// Loads the configured certificate and builds its chain; when either fails, errors lists the
    /// reasons.
    /// </summary>
    private static bool IsCertificateInvalid(out Element? errors)
    {
        // Collects messages from both failure paths, a load exception or a chain-build failure, so
        // a single error list can be built.
        var reasons = new List<string>();
        try
        {
            using var certificate = Web.AhWebHost.LoadCertificate(SharedConfig.WebServerCertificate);
            using var chain = new X509Chain();
            // A null certificate from the loader adds no reason, so it is reported as valid.
            if (certificate != null && !chain.Build(certificate))
                reasons.AddRange(chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
        }
        catch (Exception ex)
        {
            // Any exception from loading or building the chain is reported by its message instead
            // of surfacing on the page.
            reasons.Add(ex.Message);
        }

        // errors is null exactly when the return value is false. The certificate cell uses that to
        // hide the error dialog markup.
        errors = reasons.Count > 0 ? new Ul(reasons.Select(r => new Li(r))) : null;
        return reasons.Count > 0;
    }

    /// <summary>
    /// Picks the first matching case in order: no HTTPS binding, a first binding not bound to "*",
    /// a certificate file, a thumbprint, a subject, or no certificate at all. Only the first HTTPS
    /// binding is inspected. A certificate file therefore wins over a thumbprint when both are set.
    /// </summary>
    private static object MakeCertificateCell(List<WebServerUrlInfo> httpsBindings, bool certificateGeneratedByProGet, bool certificateInvalid, Element? errors)
    {
        var httpsBinding = httpsBindings.FirstOrDefault();
        if (httpsBinding == null)
        {
            return new InfoBlock(
                "HTTPS binding is disabled",
                new SimpleHtml.Span()
            )
            {
                BlockType = InfoBlockType.Disabled,
                Solid = false
            };
        }

        var httpsIsLocal = httpsBinding?.HostName == "*";
        // Any named host on the first HTTPS binding stops here, so certificate details are shown
        // only for wildcard bindings.
        if (!httpsIsLocal)
        {
            return new InfoBlock(
                "Host name based bindings are managed directly on the server.")
            {
                BlockType = InfoBlockType.Disabled,
                Solid = false
            };
        }
        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            // Shows only the file name, not the full path, and puts the properties summary into
            // the tooltip.
            var cbCertificateFile = new InfoBlock(
                new FileInfo(SharedConfig.WebServerCertificate.CertFile).Name,
                new SimpleHtml.Div(errors)
                {
                    ID = "certificate-reason",
                    Visible = errors != null
                },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});")
                {
                    Visible = errors != null
                }
            )
            {
                // For example, a chain failure gives an Error block whose tooltip starts with the
                // invalid-certificate sentence followed by the password and key-file notes.
                BlockType = certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                Title = $"{(certificateInvalid ? "Certificate is not a valid certificate, click for more information. " : string.Empty)}{GetCertificatePropertiesString()}",
                Solid = false
            };
            // Invalid certificates open the error dialog on click. Otherwise "return false;" makes
            // the click do nothing.
            cbCertificateFile.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            cbCertificateFile.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return cbCertificateFile;
        }

        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint))
        {
            // Identifies a store certificate as location/store followed by its thumbprint.
            var cbThumbprint = new InfoBlock(
                $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/(Thumbprint: {SharedConfig.WebServerCertificate.Thumbprint})",
                new SimpleHtml.Div(errors)
                {
                    ID = "certificate-reason",
                    Visible = errors != null
                },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});")
                {
                    Visible = errors != null
                }
            )
            {
                // Unlike the file branch, the tooltip here also covers the self-signed case and is
                // null when the certificate is fine.
                BlockType = (certificateGeneratedByProGet || certificateInvalid) ? InfoBlockType.Error : InfoBlockType.Success,
                Title = certificateGeneratedByProGet 
                    ? "Configured to use a self-signed certificate generated by ProGet"
                    : certificateInvalid 
                        ? "Certificate is not a valid certificate, click for more information."
                        : null,
                Solid = false
            };
            cbThumbprint.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            cbThumbprint.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return cbThumbprint;
        }

        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
        {
            // Store certificate chosen by subject name. It is checked after the thumbprint, so a
            // thumbprint takes precedence when both are set.
            var cbThumbprint = new InfoBlock(
                $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/{SharedConfig.WebServerCertificate.Subject}",
                new SimpleHtml.Div(errors)
                {
                    ID = "certificate-reason",
                    Visible = errors != null
                },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});")
                {
                    Visible = errors != null
                }
            )
            {
                BlockType = (certificateGeneratedByProGet || certificateInvalid) ? InfoBlockType.Error : InfoBlockType.Success,
                Title = certificateGeneratedByProGet 
                    ? "Configured to use a self-signed certificate generated by ProGet"
                    : certificateInvalid 
                        ? "Certificate is not a valid certificate, click for more information."
                        : null,
                Solid = false
            };
            cbThumbprint.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            cbThumbprint.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return cbThumbprint;
        }
        // Reached when a wildcard HTTPS binding exists but no file, thumbprint or subject is
        // configured.
        return InfoBlock.Error("No certificate configured");
    }

    /// <summary>
    /// High-availability or load-balanced mode gives a warning naming which mode is active.
    /// Otherwise more than one HTTP or more than one HTTPS URL gives a multiple-bindings warning. A
    /// single binding of each kind leaves the div empty.
    /// </summary>
    private static SimpleHtml.Div MakeBindingsTable(bool haLbEnabled, List<WebServerUrlInfo> httpBindings, List<WebServerUrlInfo> httpsBindings)
    {
        var warnTable = new SimpleHtml.Div();
        if (haLbEnabled)
        {
            warnTable.Controls.Add(
                InfoBox.Warning(
                    new SimpleHtml.P("ProGet is currently configured for " + (ProGetConfig.Service.HighAvailabilityMode ? "High Availability" : "Load Balancing") + "."),
                    new SimpleHtml.P("HTTP/S bindings and certificates can be managed on each node individually. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
                )
            );
        }
        else if (httpsBindings.Count > 1 || httpBindings.Count > 1)
        {
            warnTable.Controls.Add(
                InfoBox.Warning(
                    new SimpleHtml.P("ProGet is currently configured for multiple HTTPS bindings."),
                    new SimpleHtml.P("HTTP/S bindings and certificates can be managed directly on the server.  See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
                )
            );
        }

        return warnTable;
    }

    /// <summary>
    /// Builds a short, space-separated summary for a file-based certificate. For example, a
    /// password plus a key file at a path ending in key.pem gives "Password protected. Private keys
    /// are stored in key.pem. ". For a subject-based certificate with AllowInvalid set it gives the
    /// allowed-invalid note, and it is empty otherwise.
    /// </summary>
    internal static string GetCertificatePropertiesString()
    {
        var certDirAndFile = string.Empty;

        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.Password))
                certDirAndFile += "Password protected. ";

            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.KeyFile))
                certDirAndFile += "Private keys are stored in " + new FileInfo(SharedConfig.WebServerCertificate.KeyFile).Name + ". ";
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject) && SharedConfig.WebServerCertificate.AllowInvalid)
        {
            certDirAndFile += "Invalid Certificates are Allowed";
        }

        return certDirAndFile;
    }
    
    /// <summary>
    /// Modal form for the concurrent request limit and request logging. Saving writes configuration
    /// and then restarts the process.
    /// </summary>
    [Privobex.Web.PageFree.CanonicalUrl("/administration/web-server/http-settings/configure")]
    [Privobex.Web.PageFree.PageTitle("Web Server Settings")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfig)]
    [Privobex.Web.PageFree.ModalPage]
    internal sealed class ConfigureWebServerPage : ProGetSimplePage
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureWebServerPage>();
        
        protected override void CreateChildControls()
        {
            // Prefilled from the current limit. A null limit renders as an empty string, so the
            // placeholder shows.
            var txtConcurrentRequestLimit = new AhTextInput
            {
                Placeholder = "no limit (default)",
                Type = ValidationType.Number,
                Value = ProGetConfig.Web.ConcurrentRequestLimit.ToString()
            };
            
            // Starts unchecked when the setting is unset. It is hidden on Linux, where the info
            // box points to the environment variable instead.
            var chkHttpRequestLogging = new AhCheckboxInput("Enable HTTP request logging")
            {
                Checked = SharedConfig.EnableRequestLogging ?? false,
                Visible = !OperatingSystem.IsLinux()
            };

            // The placeholder shows the platform's default log location. An empty value is saved
            // as null in SaveAsync.
            var txtHttpRequestLogsDirectory = new AhTextInput
            {
                Value = SharedConfig.RequestLoggingDirectory,
                Placeholder = OperatingSystem.IsLinux() ? "/var/proget/logs" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProGet", "Logs")
            };

            // The && binds tighter than ||, so this is true in high availability mode, or when an
            // enterprise or load-balanced-only license sees more than one distinct node name. For
            // example, an enterprise license with two rows for the same node name counts one group
            // and gives false.
            var loadBalancededOrHa = ProGetConfig.Service.HighAvailabilityMode || (ProGet.Licensing.LicensingInformation.IsEnterpriseEdition || ProGet.Licensing.LicensingInformation.IsLoadBalancedOnlyEdition) &&
                DB
                    .ClusterNodes_GetNodes(null)
                    .GroupBy(s => s.Node_Name)
                    .Count() > 1;
            
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new SimpleHtml.P("Saving this configuration will cause the web server to automatically restart. "),
                    new SimpleHtml.P(new SimpleHtml.B("Are you sure you want to save this configuration?"))
                )
            );

            // In a cluster, logging has to be set on each node, so only guidance is shown and the
            // logging fields are left out of the form.
            if (loadBalancededOrHa)
            {
                this.MainContent.Add(
                    new SlimFormField("HTTP Request Logging", 
                        new InfoBox(
                            InfoBoxType.Information,
                            new SimpleHtml.Div("HTTP Request logging must be set using the ", new Element("code", "ENABLE_REQUEST_LOGGING"), " environment variable in each Docker container in the cluster.")
                            {
                                Visible = OperatingSystem.IsLinux()
                            },
                            new SimpleHtml.Div("HTTP Request logging must be set manually in the ProGet.config file on each node in the cluster.")
                            {
                                Visible = !OperatingSystem.IsLinux()
                            },
                            new SimpleHtml.Div("See our ", PrivobexDocsLink.HttpRequestLogging("HTTP Request Logging"), " documentation for more information.")
                            {
                                Style = "margin-top: 5px;"
                            }
                        )
                    )
                );
            }
            else
            {
                // Single-node form: the logging checkbox, a Linux-only note, and a log path field
                // that is shown only while the checkbox is checked.
                this.MainContent.Add(
                    new SlimFormField("HTTP Request Logging", 
                        chkHttpRequestLogging, 
                        new InfoBox(
                            InfoBoxType.Information,
                            "HTTP Request logging must be set using the ", new Element("code", "ENABLE_REQUEST_LOGGING"), " environment variable in Docker."
                        )
                        {
                            Visible = OperatingSystem.IsLinux()
                        },
                        new SimpleHtml.Div("See our ", PrivobexDocsLink.HttpRequestLogging("HTTP Request Logging"), " documentation for more information.")
                        {
                            Class = "note",
                            Style = "margin-top: 5px;"
                        }
                    ),
                    new Hideable(
                        new SlimFormField("HTTP Log File Path", txtHttpRequestLogsDirectory)
                        {
                            Visible = !OperatingSystem.IsLinux()
                        })
                    {
                        // Ties the path field's visibility to the checkbox on the client.
                        Hideable.ShowIfChecked(chkHttpRequestLogging)
                    }
                );
            }

            this.MainContent.Add(
                new SlimFormField(
                    "Concurrent request limit", 
                    InfoBox.Warning("When a nonzero value is set for this field, a request queue will be created that will limit the number of requests to be processed at a time. Requests outside this limit will wait. Do not set this unless you are having performance problems or are directed by support."),
                    txtConcurrentRequestLimit
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", SaveAsync),
                    new CloseModalButtonLink()
                )
            );
            
            // Local function so it can read the form controls and the loadBalancededOrHa flag
            // captured from CreateChildControls.
            async Task SaveAsync()
            {
                ProGetConfig.Web.ConcurrentRequestLimit = AH.ParseInt(txtConcurrentRequestLimit.Value);

                // Same condition as the form layout. Clustered setups never write the logging
                // settings, because those controls were not rendered.
                if (!loadBalancededOrHa)
                {
                    SharedConfig.UpdateConfigFile(config =>
                    {
                       config.EnableRequestLogging = chkHttpRequestLogging.Checked;
                       // An empty path becomes null rather than an empty string.
                       config.RequestLoggingDirectory = AH.NullIf(txtHttpRequestLogsDirectory.Value, string.Empty);
                    });
                }
                
                // Saved settings are applied by restarting the process. The page has already said
                // saving restarts the server.
                RestartMan.RestartProcess();

                // A one-second pause comes before the modal is closed.
                await Task.Delay(1000).ConfigureAwait(false);

                this.CloseModalWindow(true);
            }
        }
    }
}

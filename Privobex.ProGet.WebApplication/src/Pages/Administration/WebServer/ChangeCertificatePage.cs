/*
 * Renders an admin modal for choosing the certificate used by the integrated web server: none, a
 * Windows certificate store entry, a certificate file with key and password, or a newly generated
 * self-signed certificate. The form is prefilled from SharedConfig.WebServerCertificate, and
 * Hideable sections show only the fields for the selected option. On Save, the matching
 * PrivobexProductCertificateConfiguration is written through SharedConfig.UpdateConfigFile and the
 * shared configuration is reinitialized. Saving then redirects to the HTTP bindings page, or shows
 * an error box if the config file cannot be written. Subject suggestions are read per store and
 * cached in the certificates dictionary for the lifetime of the page instance.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Administration.WebServer;

[ModalPage]
[CanonicalUrl("/administration/web-server/change-certificate")]
[PageTitle("Update SSL Certificate")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
internal sealed partial class ChangeCertificatePage : ProGetSimplePage
{
    /// <summary>
    /// Cache of certificate subject lists keyed by "Location:Store", for example "LocalMachine:My",
    /// filled lazily by GetCertificatesForStore through GetOrAdd. A store is therefore read at most
    /// once per key for this page instance, and a failed read caches an empty list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> certificates = new();
    private readonly ConcurrentDictionary<string, List<string>> stores = new();

    public new static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeCertificatePage>();

    protected override void CreateChildControls()
    {
        // When any binding uses a specific host name, the "Certificate File" option is hidden.
        var hasHostnameBinding = HasHostnameBinding();

        var ddlCertificateStorage = new Select(
            new Option("None", ""),
            new Option("Windows Certificate Store", "store"),
            new Option("Certificate File", "file") { Visible = !hasHostnameBinding },
            new Option("Use Self-Signed", "self"));

        // The stored configuration picks the initial option, and Subject takes precedence over
        // CertFile. If neither is set, no value is assigned here.
        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
        {
            ddlCertificateStorage.SelectedValue = "store";
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            ddlCertificateStorage.SelectedValue = "file";
        }

        var ddlLocation = new Select(
                new Option(StoreLocation.LocalMachine.ToString(), StoreLocation.LocalMachine.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.LocalMachine),
                new Option(StoreLocation.CurrentUser.ToString(), StoreLocation.CurrentUser.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.CurrentUser)
            )
        { IsIdRequired = true };
        // Lists every StoreName value, and AllowOptionCreation lets a custom store name be typed.
        // An empty or missing stored store falls back to "My".
        var ddlStore = new Select2(
                Enum.GetValues<StoreName>().Select(v => new Option(v.ToString()))
            )
        {
            AllowOptionCreation = true,
            IsIdRequired = true,
            SelectedValue = SharedConfig.WebServerCertificate?.Store.NullIf(string.Empty) ?? StoreName.My.ToString()
        };
        var ddlSubject = new Select2
        {
            AllowOptionCreation = true,
            GetOptionsAsync = (filter, context) =>
            {
                // The cache key is built from the current location and store selections, so
                // changing either one queries a different store. Results are filtered by
                // case-insensitive substring and sorted. For example, the filter "web" matches
                // "MyWebServer".
                return (
                    this.certificates.GetOrAdd(
                        ddlLocation.SelectedValue + ":" + ddlStore.SelectedValue,
                        this.GetCertificatesForStore
                    )
                    .Where(subject => string.IsNullOrWhiteSpace(filter) || subject.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(subject => subject)
                    .Select(subject => new Option(subject))
                ).ToAsyncEnumerable();
            },
            SelectedValue = SharedConfig.WebServerCertificate?.Subject
        };

        var chkAllowInvalidCert = new AhCheckboxInput
        {
            Checked = SharedConfig.WebServerCertificate?.AllowInvalid ?? false
        };

        var txtCertFile = new AhTextInput
        {
            Value = SharedConfig.WebServerCertificate?.CertFile,
        };

        var txtKeyFile = new AhTextInput
        {
            Value = SharedConfig.WebServerCertificate?.KeyFile,
        };

        // The placeholder tells an existing password ("Unchanged") apart from none ("Unencrypted
        // Certificate"). The current password is also loaded as the value.
        var txtPassword = new AhPasswordInput
        {
            Placeholder = string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Password) ? "Unencrypted Certificate" : "Unchanged",
            PasswordValue = SharedConfig.WebServerCertificate?.Password
        };

        var unauthorizedAccessWarning = new InfoBox(
            InfoBoxType.Error,
            new H2("Unauthorized Access: Configuration not saved"),
            new P("The Integrated Web Server does not have write access to the ProGet.config file.  Please add the modify permission and try again.")
        )
        {
            Visible = false
        };

        // Shown only when a Thumbprint is configured, because saving writes a new configuration
        // object that does not carry the thumbprint over.
        AhControls.Add(
            this.MainContent,
            new InfoBox(InfoBoxType.Recommendation, new P("The Integrated Web Server is configured to use a certificate Thumbprint via the ProGet.config file.  Selecting a certificate here will overwrite this value."))
            {
                Visible = !string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint)
            },
            unauthorizedAccessWarning,
            new SlimFormField("Certificate option:", ddlCertificateStorage),
            new Hideable(
                new Div(
                    new SlimFormField("Location", ddlLocation),
                    new SlimFormField("Store", ddlStore),
                    new SlimFormField("Subject", ddlSubject),
                    new SlimFormField("Allow Invalid", chkAllowInvalidCert)
                )
            ).Add(Hideable.ShowIf(ddlCertificateStorage, "store")),
            new Hideable(
                new Div(
                    new SlimFormField("Certificate File", txtCertFile),
                    new SlimFormField("Key File", txtKeyFile),
                    new SlimFormField("Password", txtPassword)
                )
            ).Add(Hideable.ShowIf(ddlCertificateStorage, "file")),
            new Hideable(
                new Div(
                    new InfoBox(
                        InfoBoxType.Recommendation,
                        new H2("A Self-signed Certificate will cause Errors"),
                        new P(
                            new I($"This will create and then use a certificate in the \"{(Environment.UserDomainName is not null ? Environment.UserDomainName + "\\" : null)}{Environment.UserName}\" Personal certificate store. ")
                        ),
                        new P(
                            "Clients (i.e. browsers and command-line tools) do not trust self-signed certificates by default, and will give when connecting to the server. ",
                            "See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more."
                        )
                    )
                )
            ).Add(Hideable.ShowIf(ddlCertificateStorage, "self")),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Any UnauthorizedAccessException from writing the config file is caught
                        // below and shown as a warning rather than as an error page.
                        try
                        {
                            if (ddlCertificateStorage.SelectedValue == "self")
                            {
                                // The certificate is created before the configuration is written,
                                // so the stored subject already exists in CurrentUser\My when the
                                // server reloads.
                                this.GenerateSelfSignedCertificate();

                                // "ProGetSelfSigned" matches the CN set in
                                // GenerateSelfSignedCertificate. AllowInvalid is forced on because
                                // a self-signed certificate does not chain to a trusted root.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    AllowInvalid = true,
                                    Subject = "ProGetSelfSigned",
                                    Location = StoreLocation.CurrentUser,
                                    Store = StoreName.My.ToString()
                                });
                            }
                            else if (ddlCertificateStorage.SelectedValue == "store")
                            {
                                // ddlLocation offers only the two StoreLocation names, so
                                // Enum.Parse receives a valid value from this form.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    AllowInvalid = chkAllowInvalidCert.Checked,
                                    Subject = ddlSubject.SelectedValue,
                                    Location = Enum.Parse<StoreLocation>(ddlLocation.SelectedValue),
                                    Store = ddlStore.SelectedValue
                                });
                            }
                            else if (ddlCertificateStorage.SelectedValue == "file")
                            {
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    CertFile = txtCertFile.Value,
                                    KeyFile = txtKeyFile.Value,
                                    Password = txtPassword.PasswordValue
                                });
                            }
                            else
                            {
                                // The "None" option (empty value) and any other unrecognized value
                                // remove the certificate setting entirely.
                                SharedConfig.UpdateConfigFile(file => file.WebServerCertificate = null);
                            }

                            // Reloads the shared configuration after the write, so in-memory
                            // settings match the file before redirecting.
                            SharedConfig.Initialize(true);
                            this.Context.Response.Redirect(EditHttpBindingsPage.BuildUrl());
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Re-reads the configuration after the failed write, then reveals the
                            // warning on the same modal.
                            SharedConfig.Initialize(true);
                            unauthorizedAccessWarning.Visible = true;
                        }
                    }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Creates the "ProGetSelfSigned" certificate, with its key, in the CurrentUser\My store.
    /// </summary>
    private void GenerateSelfSignedCertificate()
    {
        // A 2048-bit RSA key signed with SHA-256 and PKCS#1 padding.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new CertificateRequest("CN=ProGetSelfSigned", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // Validity starts one day in the past, so the certificate is already valid even with small
        // clock differences, and it runs five years.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Exporting to PFX and reloading with PersistKeySet gives the stored certificate a
        // persisted private key. The key of the certificate from CreateSelfSigned is tied to the
        // rsa object disposed at the end of this method.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // ReadWrite is required for Add. The store and the certificates are disposed when the
        // method returns.
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }

    /// <summary>
    /// Turns a "Location:Store" key into the subjects of usable certificates. For example,
    /// "CurrentUser:Root" reads CurrentUser\Root, and "Foo:" reads LocalMachine\My because of the
    /// fallbacks below. A key with other than exactly one colon yields an empty list.
    /// </summary>
    private List<string> GetCertificatesForStore(string key)
    {
        var segments = key.Split(':');
        if (segments.Length != 2)
            return [];

        var storeName = segments[1].NullIf(string.Empty) ?? StoreName.My.ToString();
        var storeLocation = Enum.TryParse(segments[0], out StoreLocation l) ? l : StoreLocation.LocalMachine;
        var subjects = new List<string>();

        try
        {
            using var store = new X509Store(storeName, storeLocation);
            // OpenExistingOnly makes a store that does not exist throw instead of being created.
            // The error is logged and an empty list is returned.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                // Keeps only certificates that have a private key and are within their validity
                // window, compared in local time.
                if (cert.HasPrivateKey && cert.NotBefore < DateTime.Now && DateTime.Now < cert.NotAfter)
                {
                    // Falls back to the thumbprint when no simple name is available.
                    var subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Thumbprint;
                    subjects.Add(subject);
                }

                // Each enumerated certificate is disposed whether or not it was kept, since only
                // its subject string is retained.
                cert.Dispose();
            }
        }
        catch (Exception ex)
        {
            Logger.Log(MessageLevel.Error, "Cannot locate certificates at " + key + " with error " + ex.Message, "HTTP Settings", null, ex);
        }

        return subjects;
    }

    /// <summary>
    /// Builds host name plus DNS domain, or returns null when the machine has no domain. For
    /// example, host "srv1" and domain "corp.local" give "srv1.corp.local", and "srv1.corp.local"
    /// is returned unchanged.
    /// </summary>
    private static string? GetFQDN()
    {
        var dnsDomain = IPGlobalProperties.GetIPGlobalProperties()?.DomainName;
        if (string.IsNullOrWhiteSpace(dnsDomain))
        {
            return null;
        }

        var hostName = System.Net.Dns.GetHostName();
        dnsDomain = "." + dnsDomain;
        if (!hostName.EndsWith(dnsDomain))
        {
            hostName += dnsDomain;
        }

        return hostName;
    }

    private static bool HasHostnameBinding()
    {
        // True if any configured binding names a host other than the wildcard "*".
        return SharedConfig.WebServerUrls23.Any(b => b.HostName != "*");
    }

    protected override void AddSideBySideResources()
    {
        // Adds the stylesheet specific to this page.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/webserver/changecertificatepage.cs.css"));
    }
}

/*
 * Modal form for choosing no proxy, the operating system's proxy, or a manual proxy. Test builds a
 * proxy from the unsaved form values and sends one GET request through it, showing the outcome in
 * an info block. Save writes ProGetConfig.Proxy, sets this process's WebRequest.DefaultWebProxy,
 * stamps a static change time and redirects back to the page. The stamp is shared by all requests
 * in the process and keeps a warning box visible for 60 seconds after each save. A jQuery handler
 * hides or shows the manual fields as the dropdown changes.
 */
using System.Net;
using System.Net.Http.Headers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

using Web = Privobex.Web;

[LicenseNotRequired]
[PageTitle(PageTitle)]
[ModalPage(MinimumWidth = 600, MinimumHeight = 500)]
[CanonicalUrl("/administration/proxy-configuration")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
internal sealed class ProxyConfigurationPage : ProGetSimplePage
{
    public const string PageTitle = "Proxy Configuration";

    private static string SystemName => Environment.OSVersion.Platform == PlatformID.Win32NT ? "Windows" : "system";
    /// <summary>
    /// Static, so one save stamps the time for every later request in the process.
    /// </summary>
    private static DateTime? _ProxySettingsChanged;

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ProxyConfigurationPage>();

    public static bool ProxySettingsChanged
    {
        // True for 60 seconds after a save, measured in local time: a save at 10:00:00 keeps it
        // true until 10:01:00.
        get => (_ProxySettingsChanged != null) && (_ProxySettingsChanged.Value.AddSeconds(60) >= DateTime.Now);
        // Assigning false clears the stamp, so the getter returns false at once.
        private set => _ProxySettingsChanged = value ? DateTime.Now : null;
    }

    protected override void CreateChildControls()
    {
        // The values "0", "1" and "2" are what Test and Save switch on, and the script relies on
        // this option order. Disabled config selects "0", Enabled with UseDefault selects "1", and
        // Enabled without UseDefault selects "2".
        var ddlProxyUse = new Select(
            new Option("No Proxy", "0", !ProGetConfig.Proxy.Enabled),
            new Option("Use " + SystemName + " proxy settings", "1", ProGetConfig.Proxy.Enabled && ProGetConfig.Proxy.UseDefault),
            new Option("Manual configuration", "2", ProGetConfig.Proxy.Enabled && !ProGetConfig.Proxy.UseDefault)
        )
        {
            ID = "ddlProxyUse"
        };

        var txtHost = new AhTextInput { Value = ProGetConfig.Proxy.Host };
        var txtPort = new AhTextInput { Type = Web.ValidationType.Integer, Value = ProGetConfig.Proxy.Port.ToString() };
        var txtUserName = new AhTextInput { Value = ProGetConfig.Proxy.UserName };
        var txtPassword = new AhPasswordInput { Password = AH.CreateSecureString(ProGetConfig.Proxy.Password) };
        // Stored bypass URLs are shown one per line, and a null array shows as an empty box.
        var txtExcludeURLs = new AhTextArea { Rows = 4, Value = string.Join(Environment.NewLine, ProGetConfig.Proxy.BypassUrls ?? []) };
        var chkBypassLocal = new AhCheckboxInput { LabelText = "Bypass local addresses", Checked = ProGetConfig.Proxy.BypassOnLocal };
        // The placeholder also serves as the request URL when the box is left empty.
        var txtTestUrl = new AhTextInput 
        {
            Placeholder = "https://proxy-check.example"
        };
        var ctlConnectionMessage = new InfoBlock
        {
            Visible = false,
            Solid = false
        };

        var btnTest = new PostBackButtonLink
        {
            InnerText = "Test",
            Classes = { "button", "small", "solid", "blue" },
            ClickAsync = async () =>
            {
                try
                {
                    // Any value other than "0" or "1" builds a manual proxy. A port that cannot be
                    // parsed becomes 0.
                    var proxy = ddlProxyUse.SelectedValue switch
                    {
                        "0" => null,
                        "1" => WebRequest.DefaultWebProxy,
                        _ => new WebProxy
                        {
                            BypassProxyOnLocal = chkBypassLocal.Checked,
                            BypassList = string.IsNullOrEmpty(txtExcludeURLs.Value) ? [] : txtExcludeURLs.Value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries),
                            Address = new UriBuilder("http", txtHost.Value, AH.ParseInt(txtPort.Value) ?? 0).Uri,
                            Credentials = new System.Net.NetworkCredential(txtUserName.Value, txtPassword.Password)
                        }
                    };

                    // With no proxy, UseProxy is false, so the handler makes a direct connection
                    // instead of using a default proxy.
                    using var handler = new HttpClientHandler
                    {
                        Proxy = proxy,
                        UseProxy = proxy is not null
                    };
                    using var client = new HttpClient(handler, disposeHandler: true);
                    // The default User-Agent is replaced with the application name and version,
                    // followed by the OS version in parentheses.
                    client.DefaultRequestHeaders.UserAgent.Clear();
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(PrivobexLib.ApplicationName, PrivobexLib.ApplicationVersion.ToString()));
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({Environment.OSVersion})"));

                    string url = AH.CoalesceString(txtTestUrl.Value, txtTestUrl.Placeholder);
                    using var response = await client.GetAsync(url);
                    ctlConnectionMessage.Visible = true;
                    // A non-success status reports the code and reason phrase as a warning, while
                    // exceptions go to the catch below.
                    if (response.IsSuccessStatusCode)
                    {
                        ctlConnectionMessage.Controls.AddLiteral("Success!");
                        ctlConnectionMessage.BlockType = InfoBlockType.Success;
                    }
                    else
                    {
                        ctlConnectionMessage.Controls.AddLiteral($"Test failed: {response.StatusCode} {response.ReasonPhrase}");
                        ctlConnectionMessage.BlockType = InfoBlockType.Warning;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or FormatException or InvalidOperationException or OperationCanceledException)
                {
                    // Only the listed exception types are caught here; a malformed host or URL
                    // surfaces as a FormatException, since UriFormatException derives from it.
                    // This path leaves BlockType unchanged.
                    ctlConnectionMessage.Controls.AddLiteral("Test failed: " + ex.Message);
                    ctlConnectionMessage.Visible = true;
                }
            }
        };

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save Proxy Settings",
            Click = () =>
            {
                // Disabling clears the manual fields but leaves Port and UseDefault as they were.
                if (ddlProxyUse.SelectedValue == "0")
                {
                    ProGetConfig.Proxy.Enabled = false;
                    ProGetConfig.Proxy.Host = "";
                    ProGetConfig.Proxy.BypassOnLocal = false;
                    ProGetConfig.Proxy.BypassUrls = [""];
                    ProGetConfig.Proxy.Password = "";
                    ProGetConfig.Proxy.UserName = "";
                }
                else if (ddlProxyUse.SelectedValue == "1")
                {
                    // Only the two flags change, so any stored manual host, credentials and bypass
                    // list are kept.
                    ProGetConfig.Proxy.Enabled = true;
                    ProGetConfig.Proxy.UseDefault = true;
                }
                else
                {
                    ProGetConfig.Proxy.Host = txtHost.Value ?? "";
                    // Assumes the integer validation on txtPort has passed; if AH.ParseInt returns
                    // null, reading Value throws here.
                    ProGetConfig.Proxy.Port = AH.ParseInt(txtPort.Value)!.Value;
                    ProGetConfig.Proxy.UseDefault = false;
                    ProGetConfig.Proxy.Enabled = true;
                    ProGetConfig.Proxy.BypassOnLocal = chkBypassLocal.Checked;
                    // An empty box is stored as a one-element array holding "", matching the "0"
                    // branch.
                    ProGetConfig.Proxy.BypassUrls = string.IsNullOrEmpty(txtExcludeURLs.Value) ? [""] : txtExcludeURLs.Value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
                    // The password is read back out of the secure string, and null is stored as
                    // "".
                    ProGetConfig.Proxy.Password = AH.Unprotect(txtPassword.Password) ?? "";
                    ProGetConfig.Proxy.UserName = txtUserName.Value ?? "";
                }

                // Starts the 60-second window in which the warning box is shown.
                ProxySettingsChanged = true;

                // When system settings are selected, the process-wide default proxy is set to the
                // system proxy. When settings are manual, a proxy is built from the stored values.
                // In both cases it is null when the proxy is disabled.
                if (ProGetConfig.Proxy.UseDefault)
                {
                    System.Net.WebRequest.DefaultWebProxy = ProGetConfig.Proxy.Enabled ? System.Net.WebRequest.GetSystemWebProxy() : null;
                }
                else
                {
                    // After "0", which branch runs depends on the UseDefault value left from
                    // before, but Enabled is false, so both branches assign null.
                    System.Net.WebRequest.DefaultWebProxy = ProGetConfig.Proxy.Enabled
                        ? new WebProxy()
                        {
                            BypassProxyOnLocal = ProGetConfig.Proxy.BypassOnLocal,
                            BypassList = ProGetConfig.Proxy.BypassUrls,
                            Address = new UriBuilder("http", ProGetConfig.Proxy.Host, ProGetConfig.Proxy.Port).Uri,
                            Credentials = new System.Net.NetworkCredential(ProGetConfig.Proxy.UserName, ProGetConfig.Proxy.Password)
                        }
                        : null;
                }

                // The redirect renders the page again from the saved config, with
                // ProxySettingsChanged now true so the warning shows.
                Context.Response.Redirect(BuildUrl());
            }
        };

        var ctlManualConfiguration = new Div(
            new SlimFormField("Proxy host/server:", txtHost),
            new SlimFormField("Port:", txtPort),
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Password:", txtPassword),
            new SlimFormField("Exclude URLs:", txtExcludeURLs)
            {
                HelpText = "By default, all external requests will pass through the proxy unless they're explicitly listed here. URLs should be separated with newlines."
            },
            new SlimFormField("Bypass local:", chkBypassLocal)
            {
                HelpText = "When Bypass Local Addresses is set, requests to local Internet resources do not use the proxy server. Local requests are identified by the lack of a period (.) in the URI, as in http://webserver/, or access the local server, including http://localhost, http://loopback, or http://127.0.0.1."
            }
        )
        {
            // The script below looks this element up by this ID.
            ID = "ctlManualConfiguration"
        };

        // Visibility is decided when the page renders, so the box disappears on the first load
        // more than 60 seconds after the save.
        this.MainContent.Add(
            new InfoBox
            {
                BoxType = InfoBoxType.Warning,
                Controls =
                    {
                        new H3("Proxy Settings Have Changed!"),
                        new P("The proxy settings have been changed recently. It can take up to a minute for the ProGet service (INEDOPGSVC) to reflect this change. If you're really impatient, you can restart it yourself. We would do this automatically, except for the fact that this web application does not have administrative privileges to do so."),
                        new P("This message will be hidden within a minute.")
                    },
                Visible = ProxySettingsChanged
            },
            new SlimFormField("Proxy usage:", ddlProxyUse),
            ctlManualConfiguration,
            new SlimFormField("Test configuration:", new Div(txtTestUrl, btnTest, ctlConnectionMessage) { Class = "test-proxy-container" })
            {
                HelpText = "Test the proxy settings by entering a URL outside of the network, e.g. http://proxy-check.example/."
            },
            new ActionButtonContainer(btnSave, new CloseModalButtonLink()),
            new RenderJQueryDocReadyDelegator(w =>
            {
                // The handler is attached and then triggered once, so the initial visibility
                // matches the selected option. Indexes 0 and 1 hide the manual fields, and index 2
                // shows them.
                w.Write("$('#{0}')", ddlProxyUse.ID);
                w.Write(".change(function(){");
                w.Write("if (this.selectedIndex < 2) $('#{0}').hide(); else $('#{0}').show();", ctlManualConfiguration.ID);
                w.Write("}).change();");
            })
        );
    }
}

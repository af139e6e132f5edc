/*
 * Builds a modal form for editing the web server's HTTP and HTTPS URL bindings, with access gated
 * by the ManageWebServer secured task. The form is prefilled from the first binding of each kind
 * in SharedConfig.WebServerUrls23. Hideable rules show or hide fields on the client as the
 * binding-type select and the two checkboxes change. The section for the scheme the request
 * arrived over is rendered as plain read-only text. On confirm, the handler saves nothing itself:
 * it reduces the form to arguments for ConfirmHttpBindingsPage.BuildUrl and redirects there.
 */
using System;
using System.Linq;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.WebServer;

[ModalPage]
[CanonicalUrl("/administration/web-server/edit-bindings")]
[PageTitle("Edit HTTP/HTTPS Bindings")]
[SecuredTaskRequired(ProGetSecuredTask.ManageWebServer)]
internal sealed class EditHttpBindingsPage : ProGetSimplePage
{
    /// <summary>
    /// The URL comes from the page type alone and carries no arguments, so the form always opens
    /// from the current configuration.
    /// </summary>
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<EditHttpBindingsPage>();
    }

    /// <summary>
    /// Every control is a local, and the postback lambda captures these locals. When the confirm
    /// button fires, it reads the state of these same control instances, such as Checked, Value and
    /// SelectedValue.
    /// </summary>
    protected override void CreateChildControls()
    {
        // The request scheme decides which protocol's section is read-only. Any other scheme
        // leaves both sections editable.
        var connectedViaHttp = Context.Request.Url.Scheme == "http";
        var connectedViaHttps = Context.Request.Url.Scheme == "https";

        // Only the first binding of each kind is shown and edited.
        var httpBinding = SharedConfig.WebServerUrls23.FirstOrDefault(b => !b.IsHttps);
        var httpsBinding = SharedConfig.WebServerUrls23.FirstOrDefault(b => b.IsHttps);
        // "*" means all host names. If either binding names a specific host, host-name mode is
        // preselected.
        var isStrongBinding = (httpBinding != null && httpBinding.HostName != "*") || (httpsBinding != null && httpsBinding.HostName != "*");

        // The two selected flags are complementary, so exactly one option starts selected. For
        // example, an HTTP binding on "*" and an HTTPS binding on "proget.local" make
        // isStrongBinding true, which preselects "hostname".
        var ddlBindingType = new Select(
            new Option("Bind to Port (Preferred)", "port", !isStrongBinding),
            new Option("Bind to Host Name & Port", "hostname", isStrongBinding)
        );

        // The box starts checked only when an HTTP binding exists, so unchecking it drops that
        // binding on confirm unless the request came over HTTP.
        var chkEnableHttp = new AhCheckboxInput("Enabled")
        {
            Checked = httpBinding != null,
        };
        // The ternary binds looser than the || chain, so the whole chain decides between success
        // and the error. Because ServerValidateIfNullOrEmpty is set, the check also runs on empty
        // input. It fails only when the request came over HTTPS, HTTP is checked, host-name mode
        // is selected and the value is blank or whitespace.
        var txtHttpHostName = new AhTextInput
        {
            Placeholder = "e.g. proget.mycorp.local",
            Value = httpBinding?.HostName,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => !connectedViaHttps
                || !chkEnableHttp.Checked
                || ddlBindingType.SelectedValue != "hostname"
                || !string.IsNullOrWhiteSpace(val) ? true : new ValidationResults(false, "Hostname required")
        };
        // The placeholder matches the default port that the confirm handler uses when AH.ParseInt
        // yields null for this field.
        var txtHttpPort = new AhTextInput
        {
            Type = ValidationType.Number,
            Placeholder = "8624",
            Value = httpBinding?.Port.ToString()
        };

        var chkEnableHttps = new AhCheckboxInput("Enabled")
        {
            Checked = httpsBinding != null,
        };
        // This mirrors the HTTP host-name check, but it is enforced only when the request came
        // over HTTP, which is when the HTTPS section is editable.
        var txtHttpsHostName = new AhTextInput
        {
            Placeholder = "e.g. proget.mycorp.local",
            Value = httpsBinding?.HostName,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => !connectedViaHttp
                || !chkEnableHttps.Checked
                || ddlBindingType.SelectedValue != "hostname"
                || !string.IsNullOrWhiteSpace(val) ? true : new ValidationResults(false, "Hostname required")
        };
        var txtHttpsPort = new AhTextInput
        {
            Type = ValidationType.Number,
            Placeholder = "8625",
            Value = httpsBinding?.Port.ToString()
        };
        // The initial state comes from ProGetConfig.Web rather than from the binding list. The box
        // is only placed on the page when a certificate is configured.
        var chkUseHttpsRedirection = new AhCheckboxInput("Redirect HTTP port to HTTPS port")
        {
            Checked = ProGetConfig.Web.UseHttpsRedirection
        };

        var bindingsDiv = new Div(
            new SlimFormField("URL Binding Type:", ddlBindingType)
        );

        // The read-only summary uses the preselected binding type and the prefilled values as they
        // stand at build time. When there is no port value, the placeholder is shown. For example,
        // with no stored HTTP binding, the port reads "8624".
        if (connectedViaHttp)
        {
            bindingsDiv.Controls.Add(
                new SlimFormField("HTTP Binding:", new I("Enabled (access via HTTPS to edit HTTP settings)")),
                new SlimFormField("HTTP Hostname:", ddlBindingType.SelectedValue == "hostname" ? (object)txtHttpHostName.Value : new I("* (all host names)")),
                new SlimFormField("HTTP Port:", AH.CoalesceString(txtHttpPort.Value, txtHttpPort.Placeholder))
            );
        }
        else
        {
            var httpHostNameHideable = new Hideable(txtHttpHostName);
            // Exactly one of the host-name input or the "all host names" text is visible,
            // depending on the binding type.
            httpHostNameHideable.Add(Hideable.ShowIf(ddlBindingType, "hostname"));
            var httpAllHostNamesHideable = new Hideable(new I("* (all host names)"));
            httpAllHostNamesHideable.Add(Hideable.HideIf(ddlBindingType, "hostname"));

            var httpSettings = new Hideable(
                new Div(
                    new SlimFormField("HTTP Hostname:", httpHostNameHideable, httpAllHostNamesHideable),
                    new SlimFormField("HTTP Port:", txtHttpPort)
                )
            );
            // The HTTP host and port fields are shown only while HTTP is checked.
            httpSettings.Add(Hideable.ShowIfChecked(chkEnableHttp));

            bindingsDiv.Controls.Add(
                new SlimFormField("HTTP Binding:", chkEnableHttp),
                httpSettings
            );
        }

        if (connectedViaHttps)
        {
            bindingsDiv.Controls.Add(
                new SlimFormField("HTTPS Binding:", new I("Enabled (access via HTTP to edit HTTPS settings)")),
                new SlimFormField("HTTPS Hostname:", ddlBindingType.SelectedValue == "hostname" ? (object)txtHttpsHostName.Value : new I("* (all host names)")),
                new SlimFormField("HTTPS Port:", AH.CoalesceString(txtHttpsPort.Value, txtHttpsPort.Placeholder))
            );
        }
        else
        {
            var httpsSettingsDiv = new Div();
            // Without a certificate, the HTTPS host, port and redirection fields are replaced by a
            // warning. The enable checkbox is still shown, so the port falls back to 8625 when
            // enabled.
            if (SharedConfig.WebServerCertificate == null)
            {
                httpsSettingsDiv.Controls.Add(
                    InfoBox.Warning(
                        "Before configuring a HTTPS binding, you'll need to ",
                        new A(ChangeCertificatePage.BuildUrl(), "configure a certificate"),
                        "."
                    )
                );
            }
            else
            {
                // This uses the same paired visibility rules as the HTTP host-name field, keyed on
                // the same binding-type select.
                var httpsHostNameHideable = new Hideable(txtHttpsHostName);
                httpsHostNameHideable.Add(Hideable.ShowIf(ddlBindingType, "hostname"));
                var httpsAllHostNamesHideable = new Hideable(new I("* (all host names)"));
                httpsAllHostNamesHideable.Add(Hideable.HideIf(ddlBindingType, "hostname"));

                httpsSettingsDiv.Controls.Add(
                    new SlimFormField("HTTPS Hostname:", httpsHostNameHideable, httpsAllHostNamesHideable),
                    new SlimFormField("HTTPS Port:", txtHttpsPort),
                    new SlimFormField("HTTPS Redirection:", chkUseHttpsRedirection)
                );
            }

            var httpsSettings = new Hideable(httpsSettingsDiv);
            // The HTTPS section, including the certificate warning, appears only while HTTPS is
            // checked.
            httpsSettings.Add(Hideable.ShowIfChecked(chkEnableHttps));

            bindingsDiv.Controls.Add(
                new SlimFormField("HTTPS Binding:", chkEnableHttps),
                httpsSettings
            );
        }

        // The gray button leads to the certificate page so a certificate can be set up first. The
        // cancel button closes the modal without posting anything.
        this.MainContent.Add(
            bindingsDiv,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(ChangeCertificatePage.BuildUrl(), "Configure Certificate") { Color = ButtonColor.Gray, Hollow = true }),
                new PostBackButtonLink("Confirm Changes »", () =>
                {
                    // The binding for the scheme the operator is connected over is shown
                    // read-only, with no checkbox on the page. This line keeps that existing
                    // binding so confirming cannot drop the connection in use. The other scheme
                    // follows its checkbox.
                    var shouldBindHttp = (httpBinding != null && connectedViaHttp) || chkEnableHttp.Checked;
                    var shouldBindHttps = (httpsBinding != null && connectedViaHttps) || chkEnableHttps.Checked;

                    // For each protocol that will not be bound, the host and port arguments are
                    // null, and the HTTPS redirection flag is also null. In port mode the host is
                    // always "*". In host-name mode the entered value is used, or "*" when it is
                    // null. For example, in host-name mode with HTTPS checked, host
                    // "proget.mycorp.local" and port "443", this passes ("proget.mycorp.local",
                    // 443, redirection checkbox value).
                    this.Context.Response.Redirect(
                        ConfirmHttpBindingsPage.BuildUrl(
                            shouldBindHttp,
                            shouldBindHttps,
                            shouldBindHttp ? (ddlBindingType.SelectedValue == "port" ? "*" : txtHttpHostName.Value ?? "*") : null,
                            shouldBindHttp ? (AH.ParseInt(txtHttpPort.Value) ?? 8624) : null,
                            shouldBindHttps ? (ddlBindingType.SelectedValue == "port" ? "*" : txtHttpsHostName.Value ?? "*") : null,
                            shouldBindHttps ? (AH.ParseInt(txtHttpsPort.Value) ?? 8625) : null,
                            shouldBindHttps ? chkUseHttpsRedirection.Checked : null
                        )
                    );
                }),
                new CloseModalButtonLink("cancel")
            )
        );
    }
}

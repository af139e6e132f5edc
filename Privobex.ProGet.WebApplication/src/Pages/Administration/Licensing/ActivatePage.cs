/*
 * Runs license activation in a modal page: it first tries activation automatically with a
 * background request, and falls back to a manual copy-and-paste form if that fails. On the first
 * load the page checks that the configured license key parses. If it does not, the page shows only
 * an error box with a link to set the key. Otherwise the nested SimpleAsyncOperation control
 * renders script that posts to the static ProcessAsyncRequest handler, which stores a fetched
 * activation code and validates the license. If that request fails, the client script reveals the
 * hidden manual table. A code pasted there is saved through the same SetAndDememoizeActivationCode
 * helper.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing
{
    /// <summary>
    /// The 640x480 minimum size is only a floor: when automatic activation fails, the failure
    /// script resizes the parent iframe to 510px so the manual table fits.
    /// </summary>
    [ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [SecuredTaskRequired(Security.SecuredTask.Admin_Configure)]
    [CanonicalUrl("/administration/licensing/activate")]
    [LicenseNotRequired]
    internal sealed class ActivatePage : ProGetPageBase
    {
        /// <summary>
        /// Selects the client resource version that the inline jQuery calls written by this page
        /// and by SimpleAsyncOperation run against.
        /// </summary>
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        public static string BuildUrl() => ProGetPageBase.BuildBaseUrl<ActivatePage>();

        /// <summary>
        /// Called as its own HTTP request by the script that SimpleAsyncOperation renders, not
        /// during page rendering, so it has no page instance and must be static. The text it writes
        /// becomes the status message shown in the page.
        /// </summary>
        [LicenseNotRequired]
        private static void ProcessAsyncRequest(HttpContext ctx)
        {
            try
            {
                // The code is stored and the memoized licensing state is cleared before
                // validation, so that ValidateLicense works from the freshly saved code rather
                // than a cached result.
                SetAndDememoizeActivationCode(WUtil.Licensing.GetActivationCode());
                WUtil.Licensing.ValidateLicense();
                ctx.Response.Write("Your license key has been successfully validated!");
            }
            catch (Exception ex)
            {
                // A 500 status sends the client's jQuery post into its error branch, which shows
                // this message and reveals the manual activation form.
                ctx.Response.StatusCode = 500;
                ctx.Response.Write(ex.Message);
            }
        }

        public ActivatePage()
        {
            this.Title = "Activate ProGet";
        }

        /// <summary>
        /// Builds both the automatic and manual sections on every request. On postback, which
        /// happens when a manual code is saved, the key check is skipped and the automatic section
        /// and close button are not rendered, so the background activation does not run again.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new PageHeading { Title = "Let's Activate ProGet!" }
            );

            if (!this.IsPostBack)
            {
                try
                {
                    // The key object is built only as a validity check and then discarded; any
                    // exception while parsing means the configured key cannot be used.
                    new ProGetLicenseKey(ProGetConfig.LicenseKey);
                }
                catch
                {
                    this.MainContent.Add(
                        new InfoBox
                        {
                            BoxType = InfoBox.InfoBoxTypes.Error,
                            Controls =
                            {
                                new H2("License Key Error"),
                                new P("Sorry. Before activating ProGet, you must first have a valid license key."),
                                new ButtonLink { InnerText = "Set License Key", Href = ChangeLicenseKeyPage.BuildUrl() }
                            }
                        }
                    );

                    // Leaves only the heading and the error box on the page; none of the
                    // activation controls are built.
                    return;
                }
            }

            // Starts hidden by inline style and appears only when the success script fades it in.
            var btnCloseWindow = new CloseModalButtonLink { ID = "btnCloseWindow", Style = "display:none;", InnerText = "Close", TriggerRefresh = true, Visible = !this.IsPostBack };

            // Declared before divActivate because the failure script's lambda reads this control's
            // ClientID. That lambda is evaluated at render time, after the control has been added
            // to the page.
            var divManualActivation = new Div { ID = "divManualActivation" };

            var divActivate = new Div
            {
                ID = "divActivate",
                Style = "margin-bottom: 5px;",
                Visible = !this.IsPostBack,
                Controls =
                {
                    new SimpleAsyncOperation 
                    {
                        // Failure slides the manual section into view and enlarges the parent
                        // iframe; success fades in the close button. Both callbacks are lambdas so
                        // that the ClientIDs are read only once they are final.
                        AsynchHandler = ProcessAsyncRequest,
                        LoadingText = "Contacting Privobex.com for License Activation...",
                        OnClientFailureDel = () => "$('#" + divManualActivation.ClientID + "').slideDown();parent.jQuery('iframe[name=\"' + window.name + '\"]').height('510px');",
                        OnClientSuccessDel = () => "$('#" + btnCloseWindow.ClientID + "').fadeToggle('fast');"
                    },
                    new Div 
                    { 
                        Style = "margin:10px",
                        Controls =
                        {
                            btnCloseWindow
                        }
                    }                      
                }
            };

            var txtActivationCode = new ValidatingTextBox
            {
                Width = new Unit(300),
                Height = new Unit(100),
                TextMode = TextBoxMode.MultiLine
            };
            txtActivationCode.Style[HtmlTextWriterStyle.FontSize] = "11px";

            var btnSaveCode = new PostBackButtonLink { InnerText = "Save Activation Code" };
            // Clears the memoized licensing state first, so that LicensingError reflects the
            // current configuration. The pasted code is saved, and the dialog closed, only when
            // there is no error or the error is an ActivationException. Any other licensing error
            // saves nothing and leaves the dialog open.
            btnSaveCode.Click += (s, e) =>
            {
                string activationCode = txtActivationCode.Text.Trim();
                WUtil.Licensing.Dememoize();
                if (WUtil.Licensing.LicensingError == null || WUtil.Licensing.LicensingError is ActivationException)
                {
                    SetAndDememoizeActivationCode(activationCode);
                    this.CloseModalWindow();
                }
            };

            // Shows the license key and the machine ID in read-only inputs that select their own
            // text on click, ready for copying. Both values are HTML-encoded into the value
            // attribute.
            divManualActivation.Controls.Add(
                new StyledTable
                {
                    Width = 500,
                    CellPadding = 3,
                    Rows =
                    {
                        new TableHeaderRow 
                        {
                            Cells =
                            {
                                new TableHeaderCell { Text = "Manual Activation Required", ColumnSpan = 2 }
                            }
                        },
                        new TableRow 
                        { 
                            Cells =
                            {
                                new TableCell { Text = "<b>Step 1</b>", Width = 70 },
                                new TableCell { Text = "<p>Open up <a target=\"_blank\" href=\"http://privobex.com/support/activation\">privobex.com/support/activation</a>.</p>" }
                            }
                        },
                        new TableRow 
                        { 
                            Cells =
                            {
                                new TableCell { Text = "<b>Step 2</b>" },
                                new TableCell { Text = "<p>Copy/paste the following License Key:</p>" + string.Format("<p><input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" /></p>", HttpUtility.HtmlEncode(ProGetConfig.LicenseKey)) }
                            }
                        },
                        new TableRow 
                        { 
                            Cells =
                            {
                                new TableCell { Text = "<b>Step 3</b>" },
                                new TableCell { Text = "<p>Copy/paste the following Machine ID: </p>" + string.Format("<p><input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{0}\" readonly=\"readonly\" onclick=\"$(this).select();\" /></p>", HttpUtility.HtmlEncode(LicenseValidator.MachineUID)) }
                            }
                        },
                        new TableRow 
                        { 
                            Cells =
                            {
                                new TableCell { Text = "<b>Step 4</b>" },
                                new TableCell { Controls = { new LiteralControl("<p>Click Request Activation, then paste in code:</p>"), txtActivationCode } }
                            }
                        },
                        new TableRow 
                        { 
                            Cells =
                            {
                                new TableCell { Text = "<b>Step 5</b>" },
                                new TableCell { Controls = { new LiteralControl("<p>Click the save button below:</p>"), btnSaveCode } }
                            }
                        }
                    }
                }
            );

            this.AdditionalHeadContent.AddLiteral("<style type=\"text/css\">p { margin:4px 0px; } .subH1 {margin:5px;}</style>");

            // The manual section is hidden by a client script line rather than by setting Visible
            // to false on the server. That way it stays in the markup, where the failure script's
            // slideDown can find it.
            this.MainContent.Add(
                divActivate,
                divManualActivation,
                new RenderClientScriptDelegator(w => w.Write("$('#" + divManualActivation.ClientID + "').hide();"))
            );
        }

        /// <summary>
        /// Adds a code to the comma-separated value in configuration instead of replacing it. For
        /// example: blank plus "B" gives "B"; "A" plus "B" gives "A,B"; "A" plus "A" leaves "A".
        /// Only an exact match with the whole stored string counts as already present, so "A,B"
        /// plus "A" gives "A,B,A". The memoized licensing state is cleared in every case, even when
        /// nothing changed.
        /// </summary>
        private static void SetAndDememoizeActivationCode(string activationCode)
        {
            var existingCode = ProGetConfig.ActivationCode;
            if (string.IsNullOrWhiteSpace(existingCode))
            {
                ProGetConfig.ActivationCode = activationCode;
            }
            else if (activationCode != existingCode)
            {
                ProGetConfig.ActivationCode = existingCode + "," + activationCode;
            }
            WUtil.Licensing.Dememoize();
        }

        /// <summary>
        /// Renders a loading span plus a script. When the document is ready, the script posts to
        /// AsynchHandler's URL and replaces the span's contents with the response text, optionally
        /// prefixed by a success or failed status image. Each text property has a Func counterpart,
        /// and Render reads only those. The constructor points each Func at its plain property, so
        /// assigning a Func overrides the property.
        /// </summary>
        private sealed class SimpleAsyncOperation : Control
        {
            public SimpleAsyncOperation()
            {
                // Ensures an ID before rendering so that ClientID is stable; the generated script
                // targets the span through it.
                this.PreRender += (s, e) => this.EnsureID();
                this.LoadingTextDel = () => this.LoadingText;
                this.NoScriptHtmlDel = () => this.NoScriptHtml;
                this.OnClientSuccessDel = () => this.OnClientSuccess;
                this.OnClientFailureDel = () => this.OnClientFailure;

                this.LoadingText = "Please wait...";
                this.DisplayStatusImage = true;
            }

            protected override ControlCollection CreateControlCollection()
            {
                // Makes the control accept no child controls; all of its output comes from Render.
                return new EmptyControlCollection(this);
            }

            public string LoadingText { get; set; }
            public Func<string> LoadingTextDel { get; set; }
            public string NoScriptHtml { get; set; }
            public Func<string> NoScriptHtmlDel { get; set; }
            public string OnClientSuccess { get; set; }
            public Func<string> OnClientSuccessDel { get; set; }
            public string OnClientFailure { get; set; }
            public Func<string> OnClientFailureDel { get; set; }
            public ProcessRequestDelegate AsynchHandler { get; set; }
            public bool DisplayStatusImage { get; set; }

            protected override void Render(HtmlTextWriter writer)
            {
                // Render stops before writing anything if the handler is missing or is an instance
                // method.
                if (this.AsynchHandler == null)
                    throw new InvalidOperationException("AsynchHandler must be set.");

                if (!this.AsynchHandler.Method.IsStatic)
                    throw new InvalidOperationException("AsynchHandler must be static.");

                writer.Write("<noscript>{0}</noscript>", HttpUtility.HtmlEncode(this.NoScriptHtmlDel()));

                writer.Write("<span id=\"{0}\" class=\"script-only\">", this.ClientID);
                writer.Write(" " + HttpUtility.HtmlEncode(this.LoadingTextDel()));
                writer.Write("</span>");

                writer.Write("<script type=\"text/javascript\">");

                writer.Write("$(function(){");
                // The doubled braces escape string.Format so that the JavaScript callback body
                // opens with a literal brace.
                writer.Write(" $.post('{0}',function(data){{", ResolveUrl(DynamicHttpHandling.GetProcessRequestDelegateUrl(this.AsynchHandler)));
                writer.Write("  var html = data;");
                if (this.DisplayStatusImage)
                {
                    writer.Write("  html = '<img src=\"{0}\" />' + html;", HttpUtility.JavaScriptStringEncode(StatusImg.GetStatusImageUrl(StatusType.Success)));
                }
                writer.Write("  $('#{0}').html(html);", this.ClientID);
                // The callback script is JavaScript-string-encoded into a literal and run through
                // eval. The delegate is called twice, once to test for empty and once to write the
                // script.
                if (!string.IsNullOrEmpty(this.OnClientSuccessDel()))
                {
                    writer.Write("eval('{0}');", HttpUtility.JavaScriptStringEncode(this.OnClientSuccessDel()));
                }
                // Any non-success response, such as the 500 from ProcessAsyncRequest, lands here;
                // responseText carries the handler's message.
                writer.Write(" }).error(function(xhr){");
                writer.Write("  var html = xhr.responseText;");
                if (this.DisplayStatusImage)
                {
                    writer.Write("  html = '<img src=\"{0}\" />' + html;", HttpUtility.JavaScriptStringEncode(StatusImg.GetStatusImageUrl(StatusType.Failed)));
                }
                writer.Write("  $('#{0}').html(html);", this.ClientID);
                if (!string.IsNullOrEmpty(this.OnClientFailureDel()))
                {
                    writer.Write("eval('{0}');", HttpUtility.JavaScriptStringEncode(this.OnClientFailureDel()));
                }

                writer.Write(" });");
                writer.Write("});");

                writer.Write("</script>");
            }
        }
    }
}

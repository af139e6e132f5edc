/*
 * Lets an administrator choose how a feed takes part in replication: disabled, pulling from an
 * external feed URL ("client"), or letting other feeds replicate from it with a shared token
 * ("server"). On load, the current mode is read back from the stored feed columns rather than from
 * a stored mode value. Save checks the inputs for that mode, clears whatever the mode does not
 * use, and writes the token bytes and URL in one transaction. Page script shows or hides the
 * fields as the mode changes, and fetches a random token from GenerateToken through an AJAX call.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Configure Feed Replication")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [CanonicalUrl("/administration/feeds/configure-replication")]
    internal sealed class ConfigureFeedSyncPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string; BuildUrl emits the same "FeedId" argument, so links built
        /// there land on this feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureFeedSyncPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // An unknown FeedId stops the page with an exception, so the form and save handler are
            // never built for a missing feed.
            var feed = Data.DB.Feeds_GetFeed(this.FeedId, null);
            if (feed == null)
                throw new ArgumentException("Invalid feed.");

            // The empty value stands for disabled. IsIdRequired gives ddlMode an ID, which the
            // script below uses to build its jQuery selector.
            var ddlMode = new SelectList(
                new SelectListItem("Disabled", ""),
                new SelectListItem("Replicate from external feed", "client"),
                new SelectListItem("Allow other feeds to replicate with this one", "server")
            ) { IsIdRequired = true };
            // The URL wins over the token, so a feed holding both a URL and token bytes opens in
            // "client" mode; only when the URL is empty does a non-empty token mean "server".
            if (!string.IsNullOrEmpty(feed.SyncTarget_Url))
                ddlMode.SelectedValue = "client";
            else if (feed.SyncToken_Bytes?.Length > 0)
                ddlMode.SelectedValue = "server";
            else
                ddlMode.SelectedValue = "";

            // The token is stored as UTF-8 bytes, and null becomes an empty array before decoding.
            // The fixed ID "txtToken" is what the generate script writes into. A 50-character
            // limit holds the 32-character hex tokens from GenerateToken.
            var txtToken = new SimpleInput { MaxLength = 50, Value = PrivobexLib.UTF8Encoding.GetString(feed.SyncToken_Bytes ?? new byte[0]), ID = "txtToken", Style = "width: 300px;" };
            var txtSyncUrl = new SimpleInput { MaxLength = 250, Value = feed.SyncTarget_Url, Style = "width: 300px;" };
            // The script attaches a click handler by the fixed ID "ctlGenerateToken" and returns
            // false, so the href is not followed and the token is fetched by AJAX instead.
            var aGenerateToken = new A(Ajax.GetUrl((Func<string>)ConfigureFeedSyncPage.GenerateToken), "generate") { ID = "ctlGenerateToken", Style = "margin-left: 5px;" };

            // Stays hidden unless a check fails; each failing check adds one message and returns
            // before anything is written.
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            
            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // Trimming makes a token or URL of only spaces count as empty in the checks
                    // below.
                    var mode = ddlMode.SelectedValue;
                    var token = txtToken.Value?.Trim();
                    var url = txtSyncUrl.Value?.Trim();

                    if (mode == "client")
                    {
                        if (string.IsNullOrEmpty(token))
                        {
                            ctlError.Controls.Add(new LiteralHtml("Replication token must be specified."));
                            ctlError.Visible = true;
                            return;
                        }
                        else if (string.IsNullOrEmpty(url))
                        {
                            ctlError.Controls.Add(new LiteralHtml("Replication server URL must be specified."));
                            ctlError.Visible = true;
                            return;
                        }
                        else
                        {
                            try
                            {
                                new System.Uri(url);
                            }
                            catch
                            {
                                ctlError.Controls.Add(new LiteralHtml("Replication server URL is invalid."));
                                ctlError.Visible = true;
                                return;
                            }
                        }
                    }
                    else if (mode == "server")
                    {
                        if (string.IsNullOrEmpty(token))
                        {
                            ctlError.Controls.Add(new LiteralHtml("Replication token must be specified."));
                            ctlError.Visible = true;
                            return;
                        }
                        
                        // Server mode stores no URL, so on reload the mode is read back as
                        // "server" from the token alone.
                        url = null; 
                    }
                    else
                    {
                        // Disabled clears both fields. They are saved as an empty byte array and
                        // an empty string, which the load logic above reads back as disabled.
                        token = null;
                        url = null;
                    }

                    // The property update and the last-sync reset run in one transaction, so both
                    // are committed together.
                    using (var context = new Context())
                    {
                        context.BeginTransaction();
                        // A null token is saved as empty bytes and a null URL as an empty string.
                        context.Feeds_SetFeedProperty(this.FeedId, null, null, null, null, null, null, null, null, PrivobexLib.UTF8Encoding.GetBytes(token ?? ""), url ?? string.Empty, null, null);
                        // Every save leaves the feed's last sync date set to null, whatever mode
                        // was chosen.
                        context.Feeds_SetLastSyncDate(this.FeedId, null);
                        context.CommitTransaction();
                    }
                    // Only reached after all checks pass; a failed check returns earlier, leaving
                    // the modal open with the error shown.
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.Add(
                ctlError,
                new InfoBox(
                    InfoBoxType.Warning,
                    "Feed replication is a ProGet Enterprise feature. Replication may still be configured in other editions, but the actual replication will not be performed."
                )
                { Visible = LicensingInformation.IsFreeEditionOrInvalid || LicensingInformation.Current.LicenseKey.LicenseType == ProGetLicenseType.Enterprise || LicensingInformation.Current.LicenseKey.HighAvailability },
                new SlimFormField("Replication:", ddlMode),
                new SlimFormField("Authentication token:", txtToken, aGenerateToken) { ID = "ctlToken" },
                new SlimFormField("Source URL:", txtSyncUrl) { ID = "ctlServer" },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Clicking the generate control requests a token from the GenerateToken URL
                    // and puts the response text into #txtToken; returning false cancels the
                    // link's own navigation.
                    w.WriteLine("$('#ctlGenerateToken').click(");
                    w.WriteLine("function() {");
                        w.WriteLine("  $.ajax({");
                        w.WriteLine("   url: '" + Ajax.GetUrl((Func<string>)ConfigureFeedSyncPage.GenerateToken) + "',");
                        w.WriteLine("    mode: 'POST',");
                        w.WriteLine("    success: function(t) {");
                        w.WriteLine("      $('#txtToken').val(t);");
                        w.WriteLine("    }");
                        w.WriteLine("  });");
                        w.WriteLine("  return false;");
                    w.WriteLine("});");
                    // Client mode shows the token and URL rows and hides generate; server mode
                    // shows the token and generate controls and hides the URL row; disabled hides
                    // both rows.
                    w.WriteLine("$('#" + ddlMode.ID + "').change(");
                    w.WriteLine("function() {");
                        w.WriteLine("  var val = $(this).val();");
                        w.WriteLine("  if(val == 'client') {");
                            w.WriteLine("    $('#ctlToken').show();");
                            w.WriteLine("    $('#ctlServer').show();");
                            w.WriteLine("    $('#ctlGenerateToken').hide();");
                        w.WriteLine("  } else if(val == 'server') {");
                            w.WriteLine("    $('#ctlToken').show();");
                            w.WriteLine("    $('#ctlServer').hide();");
                            w.WriteLine("    $('#ctlGenerateToken').show();");
                        w.WriteLine("  } else {");
                            w.WriteLine("    $('#ctlToken').hide();");
                            w.WriteLine("    $('#ctlServer').hide();");
                        w.WriteLine("  }");
                    w.WriteLine("});");

                    // Firing change once when the document is ready applies the visibility rules
                    // to the mode selected on load.
                    w.WriteLine("$('#" + ddlMode.ID + "').change();");
                }),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Fills 16 bytes from a cryptographic RNG and writes each one as two lowercase hex digits,
        /// giving a 32-character token; for example byte 10 becomes "0a". Marked as an AJAX method,
        /// reached through the URL from Ajax.GetUrl.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static string GenerateToken()
        {
            using (var rand = RandomNumberGenerator.Create())
            {
                var b = new byte[16];
                rand.GetBytes(b);
                return string.Join(string.Empty, b.Select(x => x.ToString("x2")));
            }
        }
    }
}

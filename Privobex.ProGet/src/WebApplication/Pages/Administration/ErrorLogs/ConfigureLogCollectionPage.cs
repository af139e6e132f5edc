/*
 * Shows a modal that lets an operations manager turn diagnostic log collection and transmission on
 * or off. Each render calls ProGetConfig.Diagnostics.IsLoupeEnabled to choose between two panels.
 * One is a warning that shows when collection ends and offers a Disable button. The other is an
 * explanation with an Enable button. Both buttons change
 * ProGetConfig.Diagnostics.LoupeEnabledUntil, ask the service to run its "Service Heartbeat"
 * executer, then close the modal. Enabling always lasts 30 days from the click.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Configure Collection & Transmission")]
    [CanonicalUrl("/administration/log-collection")]
    [SecuredTaskRequired(ProGetSecuredTask.OperationsManage)]
    [ModalPage]
    internal sealed class ConfigureLogCollectionPage : ProGetSimplePage
    {
        protected override void CreateChildControls()
        {
            // The page keeps no state of its own, so which panel appears depends only on the
            // stored configuration at render time.
            if (ProGetConfig.Diagnostics.IsLoupeEnabled())
            {
                this.MainContent.AddRange(
                    InfoBox.Warning(
                        new H2("Log Collection & Transmission is Enabled"),
                        new P("ProGet is collecting and transmitting detailed diagnostic data to our servers.\nThis data is intended to troubleshoot a specific problem and should not be enabled unless you\n're actively working with our team on the issue."),
                        new I($"This will automatically be disabled on {WUtil.FormatUtcDateTime(ProGetConfig.Diagnostics.LoupeEnabledUntil, DateTimeFormat.Full)}.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Disable Now", () =>
                        {
                            // Clearing the end time is how the page turns collection off. The
                            // Enable handler turns it on by setting the same value, and the
                            // warning panel reads it back.
                            ProGetConfig.Diagnostics.LoupeEnabledUntil = null;
                            ProGetServiceMessenger.RunExecuter("Service Heartbeat");
                            // The modal closes only after the configuration write and the
                            // heartbeat request, so the panel shown on reopening reflects the new
                            // setting.
                            this.CloseModalWindow();
                        })
                        {
                            Color = ButtonColor.Red
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                this.MainContent.AddRange(
                    InfoBox.Info(
                        new H2("Log Collection & Transmission is Disabled"),
                        new P("ProGet can collect and transmit detailed diagnostic data to our servers. This can help our engineers\ndiagnose/troubleshoot a specific problem with your instance."),
                        new P("Although no secure data (keys, passwords, user-generated logs, etc) will be transmitted, some \ninformation that's readily displayed in the UI (application names, build numbers, etc) is included\nThe data is mostly system load (memory, CPU, etc), performance metrics (web requests, database calls, etc),\nlog messages, and error stack traces. "),
                        new P("Please do not enable this feature unless you're actively working with one of our support engineers.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Enable", () =>
                        {
                            // For example, a click at 09:00 UTC gives an end time of 09:00 UTC
                            // thirty days later, because the value is based on UtcNow rather than
                            // local time.
                            ProGetConfig.Diagnostics.LoupeEnabledUntil = DateTime.UtcNow.AddDays(30);

                            // Enable is called only when Loupe is not already on in this process.
                            // IsLoupeEnabled is passed as a method group rather than called, so
                            // Loupe gets a delegate it can use to re-check the configuration
                            // later.
                            if (!Loupe.Enabled)
                                Loupe.Enable("ProGet", "ProGet WebApp", typeof(ConfigureLogCollectionPage).Assembly.GetName().Version, ProGetConfig.Diagnostics.IsLoupeEnabled);

                            ProGetServiceMessenger.RunExecuter("Service Heartbeat");
                            this.CloseModalWindow();
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        /// <summary>
        /// Builds the page's URL with no query-string arguments, because the page reads everything
        /// it needs from configuration.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureLogCollectionPage>();
    }
}

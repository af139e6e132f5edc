/*
 * Modal administration page that shows whether diagnostic log collection and transmission is on,
 * and lets the user switch it on or off. All state lives in
 * ProGetConfig.Diagnostics.LoupeEnabledUntil. IsLoupeEnabled decides which of the two panels is
 * built. Enabling sets that expiry 30 days ahead, and disabling clears it. After writing the
 * setting, each button asks for the "Service Heartbeat" executer to run and then closes the modal
 * with true.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
	[PageTitle("Configure Collection & Transmission")]
	[CanonicalUrl("/administration/log-collection")]
	[SecuredTaskRequired(ProGetSecuredTask.Administration)]
	[ModalPage]
	internal sealed class ConfigureLogCollectionPage : ProGetSimplePage
	{
		public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureLogCollectionPage>();

		protected override void CreateChildControls()
		{
			if (ProGetConfig.Diagnostics.IsLoupeEnabled())
			{
				AhControls.Add(
					this.MainContent,
					InfoBox.Warning(
						new H2("Log Collection & Transmission is Enabled"),
						new P("ProGet is collecting and transmitting detailed diagnostic data to our servers.\nThis data is intended to troubleshoot a specific problem and should not be enabled unless you\n're actively working with our team on the issue."),
						new I($"This will automatically be disabled on {WUtil.FormatUtcDateTime(ProGetConfig.Diagnostics.LoupeEnabledUntil, DateTimeFormat.Full)}.")
					),
					new ActionButtonContainer(
						new PostBackButtonLink("Disable Now", () =>
							{
								// Setting the expiry to null is what switches collection off. The
								// heartbeat request comes only after this write, so the executer
								// is started after the new value is in place.
								ProGetConfig.Diagnostics.LoupeEnabledUntil = null;
								ProGetServiceMessenger.RunExecuter("Service Heartbeat");
								this.CloseModalWindow(true);
							}
						){
							Color = ButtonColor.Red
						},
						new CloseModalButtonLink()
					)
				);
			}
			else
			{
				AhControls.Add(
					this.MainContent,
					InfoBox.Info(
						new H2("Log Collection & Transmission is Disabled"),
						new P("ProGet can collect and transmit detailed diagnostic data to our servers. This can help our engineers\ndiagnose/troubleshoot a specific problem with your instance."),
						new P("Although no secure data (keys, passwords, user-generated logs, etc) will be transmitted, some \ninformation that's readily displayed in the UI (application names, build numbers, etc) is included\nThe data is mostly system load (memory, CPU, etc), performance metrics (web requests, database calls, etc),\nlog messages, and error stack traces. "),
						new P("Please do not enable this feature unless you're actively working with one of our support engineers.")
					),
					new ActionButtonContainer(
						new PostBackButtonLink("Enable", () =>
						{
							// The stored value is the current UTC time plus 30 days. For example,
							// enabling at noon UTC gives noon UTC 30 days later. The enabled panel
							// formats this same value as the time collection turns itself off.
							ProGetConfig.Diagnostics.LoupeEnabledUntil = DateTime.UtcNow.AddDays(30);

							// Loupe.Enable is called only when the client is not already enabled
							// in this process, so repeated clicks do not enable it twice. The last
							// argument is a delegate that evaluates IsLoupeEnabled each time it is
							// invoked, rather than a fixed flag. That means it returns false once
							// the expiry is cleared or has passed.
							if (!Loupe.Enabled)
								Loupe.Enable("ProGet", "ProGet WebApp", typeof(ConfigureLogCollectionPage).Assembly.GetName().Version, () => ProGetConfig.Diagnostics.IsLoupeEnabled());

							ProGetServiceMessenger.RunExecuter("Service Heartbeat");
							this.CloseModalWindow(true);
						}),
						new CloseModalButtonLink()
					)
				);
			}
		}
	}
}

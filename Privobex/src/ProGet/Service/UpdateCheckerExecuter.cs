/*
 * Asks an integration server for the latest product version and records whether a reminder should
 * be shown. Execute clears the reminder flag and returns early when checks are disabled. Otherwise
 * it fetches XML through GetUpdatesXml, reads the currentVersion attribute and lets the configured
 * checker decide. Any failure is logged and leaves the flag false.
 */
using System;
using System.Xml.Linq;
using System.Net;
using System.IO;
using Privobex.Web;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Service
{
    /// <summary>
    /// Checks for updates to the product hourly.
    /// </summary>
    internal sealed class UpdateCheckerExecuter : TimedExecuterBase
    {
        protected override int Throttle
        {
            get { return 60 * 60; }
        }

        protected override void Execute()
        {
            // Reset first so a disabled check or a failed request leaves no stale reminder.
            ProGetConfig.UpdateCheck_ShowReminder = false;

            var updateChecker = ProGetConfig.UpdateCheck_Next;
            if (updateChecker.Type == UpdateNotificationChecker.UpdateCheck.None)
            {
                return;
            }

            Logger.Debug("Checking for updates...");

            try
            {
                var updatesXml = GetUpdatesXml();

                // A missing element or attribute throws here, and the catch below handles it.
                var currentProGetVersion = Version.Parse((string)updatesXml.Element("proget").Attribute("currentVersion"));
                
                ProGetConfig.UpdateCheck_ShowReminder = updateChecker.ShouldShowReminder(currentProGetVersion);
            }
            catch (Exception ex)
            {
                Logger.Error("Error while checking for updates: {0}", ex.Message);
            }
        }

        private static XDocument GetUpdatesXml()
        {
            // TrimEnd avoids a double slash when the configured URL ends with '/'.
            var url = string.Format("{0}/update?key={1}&ver={2}", ProGetConfig.IntegrationUrl.TrimEnd('/'), ProGetConfig.LicenseKey, UpdateNotificationChecker.InstalledProGetVersion);

            var request = (HttpWebRequest)HttpWebRequest.Create(url);
            using (var response = request.GetResponse())
            using (var responseStream = response.GetResponseStream())
            {
                return XDocument.Load(responseStream);
            }
        }
    }
}

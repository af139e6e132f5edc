/*
 * Notifies about package events whose event code matches the stored EventCode, compared without
 * regard to case. It supplies the default webhook body and the email subject and body templates.
 * Objects persisted under the type name in PersistFrom load as this class. Properties stored
 * without a matching member are mapped onto the current webhook and event settings in
 * OnDeserializedMissingProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.ProGet.Notifiers
{
    [PersistFrom("Privobex.ProGet.Notifiers.WebhookEventNotifier,ProGetCoreEx")]
    public sealed class PackageEventNotifier : Notifier<IEventActivity>, IMissingPersistentPropertyHandler
    {
        [Persistent]
        public string EventCode { get; set; }
        public override string Description => "Package " + Data.Domains.NotifierPackageEventTypes.GetName(this.EventCode);
        protected override string DefaultWebhookContent => "$ToJson(%(\n    package: $PackageId,\n    version: $PackageVersion,\n    event: $PackageEvent,\n    user: $UserName,\n    feed: $FeedName\n))";
        /// <summary>
        /// Uses EmailSubject when it is set, else the template with package, version, event and
        /// feed placeholders.
        /// </summary>
        protected override string DefaultEmailSubject => AH.CoalesceString(this.EmailSubject, "$PackageId $PackageVersion $PackageEvent(true) to $FeedName");
        protected override string DefaultEmailBody => AH.CoalesceString(this.EmailBody, "$PackageId $PackageVersion $PackageEvent(true) to $FeedName by $UserName");
        public override bool HandlesActivity(IActivity activity)
        {
            // Activities that are not event activities never match, and neither does a differently
            // coded event; "pkgadd" matches "PKGADD".
            return activity is IEventActivity ei && string.Equals(this.EventCode, ei.EventCode, StringComparison.OrdinalIgnoreCase);
        }

        void IMissingPersistentPropertyHandler.OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties)
        {
            // Base64 ContentBytes wins over plain Content when both are present. If decoding
            // fails, WebhookContent is left as it was.
            if (missingProperties.ContainsKey("ContentBytes"))
            {
                try
                {
                    this.WebhookContent = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(missingProperties["ContentBytes"]));
                }
                catch { }
            }
            else if (missingProperties.ContainsKey("Content"))
            {
                this.WebhookContent = missingProperties["Content"];
            }

            // Headers follow the same rule: decoded HeaderBytes first, else the plain Headers
            // text; a bad base64 value is ignored.
            if (missingProperties.ContainsKey("HeaderBytes"))
            {
                try
                {
                    this.WebhookHeaders = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(missingProperties["HeaderBytes"]));
                }
                catch { }
            }
            else if (missingProperties.ContainsKey("Headers"))
            {
                this.WebhookHeaders = missingProperties["Headers"];
            }
            
            if (missingProperties.ContainsKey("TargetUrl"))
            {
                this.WebhookUrl = missingProperties["TargetUrl"];
            }

            if (missingProperties.ContainsKey("Method"))
            {
                this.WebhookMethod = missingProperties["Method"];
            }

            if (missingProperties.ContainsKey("EventCodes"))
            {
                try
                {
                    // EventCodes holds an XML list, but only the first Item's text is kept. With
                    // two Item children, the second is dropped. With none, EventCode becomes null.
                    // Unparseable XML leaves EventCode as it was.
                    this.EventCode = XElement.Parse(missingProperties["EventCodes"])?
                        .Elements("Item")?
                        .FirstOrDefault()?.Value;
                }
                catch { }
            }
        }
    }
}

/*
 * Maps a stored webhook row to and from the JSON shape used by the webhooks API. The constructor
 * copies row columns into flat properties. It also builds a nested payload, parsing the headers
 * from stored bytes and decoding the content as UTF-8 text. Json.NET uses the property names on
 * both classes when these objects are serialized for listing or deserialized from create and edit
 * request bodies.
 */
using System;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data.Tables;
using Newtonsoft.Json;
using System.Collections.Generic;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Webhooks
{
    [JsonObject]
    internal sealed class WebhookJsonObject
    {
        public WebhookJsonObject(Webhooks_Extended h)
        {
            this.Id = h.Webhook_Id;
            this.FeedId = h.Feed_Id;
            this.FeedName = h.Feed_Name;
            this.FeedType = h.FeedType_Name;
            this.Name = h.Webhook_Name;
            this.Url = h.Target_Url;
            this.Event = h.EventType_Name;
            this.Condition = h.Condition_Text;
            // A row with no stored active flag is reported as active, and a null Active would be
            // left out of the JSON entirely.
            this.Active = h.Active_Indicator ?? true;

            this.Payload = new WebhookPayloadJsonObject
            {
                Method = h.Method_Name,
                Headers = GetHeaders(h.Headers_Bytes),
                Content = PrivobexLib.UTF8Encoding.GetString(h.Content_Bytes)
            };
        }

        [JsonProperty("id")]
        public int? Id { get; set; }
        [JsonProperty("feedId")]
        public int? FeedId { get; set; }
        [JsonProperty("feedName")]
        public string FeedName { get; set; }
        [JsonProperty("feedType")]
        public string FeedType { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("event")]
        public string Event { get; set; }
        [JsonProperty("condition")]
        public string Condition { get; set; }
        [JsonProperty("payload")]
        public WebhookPayloadJsonObject Payload { get; set; }
        [JsonProperty("active", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Active { get; set; }

        /// <summary>
        /// Parses stored header text with one header per line, splitting each trimmed line at its
        /// first '=' or ':'. For example, "X-Token: abc" yields key "X-Token" and value "abc",
        /// while a line with neither separator is dropped. A value may still contain '=' or ':'
        /// because only two parts are taken. Keys compare case-insensitively, so a later line with
        /// the same key in any casing overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, string> GetHeaders(byte[] headersBytes)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = Regex.Split(PrivobexLib.UTF8Encoding.GetString(headersBytes), @"\r?\n", RegexOptions.Singleline);
            foreach (var line in lines)
            {
                var parts = line.Trim().Split(new[] { '=', ':' }, 2);
                if (parts.Length == 2)
                    result[parts[0].Trim()] = parts[1].Trim();
            }

            return result;
        }
    }

    [JsonObject]
    internal sealed class WebhookPayloadJsonObject
    {
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}

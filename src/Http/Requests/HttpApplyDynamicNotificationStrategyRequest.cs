using Newtonsoft.Json;

using NationalInstruments.Skyline.Notification.Http.Models;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Requests
{
    /// <summary>
    /// Body for sending a notification from a strategy supplied inline rather than one looked up by
    /// ID; both properties must be present.
    /// </summary>
    public class HttpApplyDynamicNotificationStrategyRequest
    {
        /// <summary>
        /// A map of substitution fields to their value.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, string> MessageTemplateSubstitutionFields { get; set; }

        /// <summary>
        /// A notification strategy to send a notification from.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public DynamicNotificationStrategy NotificationStrategy { get; set; }
    }
}

using Newtonsoft.Json;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Requests
{
    /// <summary>
    /// Body for applying a stored strategy; only the substitution values travel in the body.
    /// </summary>
    public class HttpApplyNotificationStrategyRequest
    {
        /// <summary>
        /// A map of substitution fields to their value.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, string> MessageTemplateSubstitutionFields { get; set; }
    }
}

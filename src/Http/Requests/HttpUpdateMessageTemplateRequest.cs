using Newtonsoft.Json;

using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Requests
{
    /// <summary>
    /// Partial update of a message template; omitted properties stay null and are left out of
    /// Updates.
    /// </summary>
    public class HttpUpdateMessageTemplateRequest
    {
        /// <summary>
        /// The display name of the message template.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Key-value pairs for storing metadata and applications specific data.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Key-value pairs for storing message substitution fields.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>
        /// The fields to update.
        /// </summary>
        internal Updates Updates { get; }

        /// <summary>
        /// Deserialization uses this constructor so the set of supplied fields is recorded in
        /// Updates.
        /// </summary>
        [JsonConstructor]
        public HttpUpdateMessageTemplateRequest(string displayName, Dictionary<string, string> properties, Dictionary<string, string> fields)
        {
            this.DisplayName = displayName;
            this.Properties = properties;
            this.Fields = fields;

            // Null means "not sent"; an empty name or empty dictionary is still flagged as an
            // update.
            if (displayName != null) Updates |= Updates.DisplayName;
            if (properties != null) Updates |= Updates.Properties;
            if (fields != null) Updates |= Updates.Fields;
        }
    }
}

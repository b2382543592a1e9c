using Newtonsoft.Json;

using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Requests
{
    /// <summary>
    /// Partial update of an address group; a property left out of the JSON stays null and is not
    /// marked for update.
    /// </summary>
    public class HttpUpdateAddressGroupRequest
    {
        /// <summary>
        /// The display name of the address group.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Key-value pairs for storing metadata and applications specific data.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// The address information.
        /// </summary>
        public Dictionary<string, List<string>> Fields { get; set; }

        /// <summary>
        /// The fields to update.
        /// </summary>
        internal Updates Updates { get; }

        /// <summary>
        /// Deserialization goes through this constructor so Updates can be computed from which
        /// arguments were supplied.
        /// </summary>
        [JsonConstructor]
        public HttpUpdateAddressGroupRequest(string displayName, Dictionary<string, string> properties, Dictionary<string, List<string>> fields)
        {
            this.DisplayName = displayName;
            this.Properties = properties;
            this.Fields = fields;

            // A null value means "not sent", so a field cannot be cleared to null through this
            // request; an empty dictionary or string still counts as set.
            if (displayName != null) Updates |= Updates.DisplayName;
            if (properties != null) Updates |= Updates.Properties;
            if (fields != null) Updates |= Updates.Fields;
        }
    }
}

using System.Collections.Generic;

using Newtonsoft.Json;

using NationalInstruments.Skyline.Notification.Http.Models;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

using NotificationConfiguration = NationalInstruments.Skyline.Notification.Http.Models.NotificationConfiguration;

namespace NationalInstruments.Skyline.Notification.Http.Requests
{
    /// <summary>
    /// Partial update of a notification strategy; each non-null argument adds its flag to Updates.
    /// </summary>
    public class HttpUpdateNotificationStrategyRequest
    {
        /// <summary>
        /// The display name of the notification strategy.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// A description of the notification strategy.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Key-value pairs for storing metadata and applications specific data.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Configurations to update the existing notification strategy.
        /// </summary>
        public List<NotificationConfiguration> NotificationConfigurations { get; set; }

        /// <summary>
        /// The fields to update.
        /// </summary>
        internal Updates Updates { get; }

        /// <summary>
        /// Deserialization goes through this constructor so Updates reflects exactly which JSON
        /// properties were present.
        /// </summary>
        [JsonConstructor]
        public HttpUpdateNotificationStrategyRequest(string displayName, string description, Dictionary<string, string> properties, List<NotificationConfiguration> notificationConfigurations)
        {
            this.DisplayName = displayName;
            this.Description = description;
            this.Properties = properties;
            this.NotificationConfigurations = notificationConfigurations;

            if (displayName != null) Updates |= Updates.DisplayName;
            // A null description is treated as absent, so it cannot be cleared through this
            // request; an empty string is still an update.
            if (description != null) Updates |= Updates.Description;
            if (properties != null) Updates |= Updates.Properties;
            // Reads the property just assigned, which holds the same value as the argument, so the
            // result matches checking the argument directly.
            if (NotificationConfigurations != null) Updates |= Updates.NotificationConfigurations;
        }
    }
}

/*
 * Carries a notification strategy supplied inline in a request body and converts it into the
 * message-library strategy, keeping the configurations in their original order.
 */
using Newtonsoft.Json;

using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.Notification.Http.Models
{
    public class DynamicNotificationStrategy
    {
        /// <summary>
        /// Configurations specifying which address group and message template to use.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<DynamicNotificationConfiguration> NotificationConfigurations { get; set; }

        [JsonConstructor]
        public DynamicNotificationStrategy() { }

        /// <summary>
        /// An empty list yields an empty strategy. Each entry's IsExpanded becomes true when it
        /// carries an inline group or template.
        /// </summary>
        public NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationStrategy ToAmqpNotificationStrategy() =>
            new NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationStrategy
            {
                NotificationConfigurations = NotificationConfigurations.Select(t => t.ToAmqpNotificationConfiguration()).ToList()
            };
    }
}

using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Models
{
    /// <summary>
    /// Web model of a message template; InterpretingServiceName and Fields must appear in incoming
    /// JSON.
    /// </summary>
    public class MessageTemplate
    {
        /// <summary>
        /// Auto-generated unique ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Service interpreting the message template.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string InterpretingServiceName { get; set; }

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
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>
        /// List of notification strategy IDs that reference the message template.
        /// </summary>
        public List<string> ReferencingNotificationStrategies { get; set; }

        /// <summary>
        /// Deserialization uses the parameterless constructor and property setters.
        /// </summary>
        [JsonConstructor]
        public MessageTemplate() { }

        /// <summary>
        /// Builds the web model from the message-bus object; Properties, Fields and the referencing
        /// list are shared by reference.
        /// </summary>
        public MessageTemplate(NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.MessageTemplate messageTemplate)
        {
            Id = messageTemplate.Id;
            InterpretingServiceName = messageTemplate.InterpretingServiceName;
            DisplayName = messageTemplate.DisplayName;
            Properties = messageTemplate.Properties;
            Fields = messageTemplate.Fields;
            ReferencingNotificationStrategies = messageTemplate.ReferencingNotificationStrategies;
        }

        /// <summary>
        /// Converts to the message-bus object; collections are not copied, so both objects point at
        /// the same dictionaries and list.
        /// </summary>
        public NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.MessageTemplate ToAmqpMessageTemplate() =>
            new NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.MessageTemplate
            {
                Id = Id,
                InterpretingServiceName = InterpretingServiceName,
                DisplayName = DisplayName,
                Properties = Properties,
                Fields = Fields,
                ReferencingNotificationStrategies = ReferencingNotificationStrategies
            };
    }
}

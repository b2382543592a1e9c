using Newtonsoft.Json;

using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Http.Models
{
    /// <summary>
    /// Web model of an address group; InterpretingServiceName and Fields must appear in incoming
    /// JSON or deserialization fails.
    /// </summary>
    public class AddressGroup
    {
        /// <summary>
        /// Auto-generated unique ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Service interpreting the address group.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string InterpretingServiceName { get; set; }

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
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, List<string>> Fields { get; set; }

        /// <summary>
        /// List of notification strategy IDs that reference the address group.
        /// </summary>
        public List<string> ReferencingNotificationStrategies { get; set; }

        /// <summary>
        /// Deserialization uses the parameterless constructor and property setters.
        /// </summary>
        [JsonConstructor]
        public AddressGroup() { }

        /// <summary>
        /// Builds the web model from the message-bus object; the dictionaries and list are assigned
        /// by reference, not copied.
        /// </summary>
        public AddressGroup(NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.AddressGroup addressGroup)
        {
            Id = addressGroup.Id;
            InterpretingServiceName = addressGroup.InterpretingServiceName;
            DisplayName = addressGroup.DisplayName;
            Properties = addressGroup.Properties;
            Fields = addressGroup.Fields;
            ReferencingNotificationStrategies = addressGroup.ReferencingNotificationStrategies;
        }

        /// <summary>
        /// Converts to the message-bus object; collections are shared with this instance, so later
        /// changes to either are seen by both.
        /// </summary>
        public NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.AddressGroup ToAmqpAddressGroup() =>
            new NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.AddressGroup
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

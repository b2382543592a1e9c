using Newtonsoft.Json;


namespace NationalInstruments.Skyline.Notification.Http.Models
{
    /// <summary>
    /// A stored pairing of address group ID and message template ID, optionally carrying the
    /// expanded objects.
    /// </summary>
    public class NotificationConfiguration
    {
        /// <summary>
        /// The ID of an address group to use when sending a notification.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string AddressGroupId { get; set; }

        /// <summary>
        /// The ID of a message template to use when sending a notification.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string MessageTemplateId { get; set; }

        /// <summary>
        /// Set to true to expand a notification strategy's associated address group and
        /// message template for each notification configuration using a GET request.
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// The expanded address group associated with this notification strategy.
        /// </summary>
        public AddressGroup AddressGroup { get; set; }

        /// <summary>
        /// The expanded message template associated with this notification strategy.
        /// </summary>
        public MessageTemplate MessageTemplate { get; set; }

        /// <summary>
        /// Deserialization uses the parameterless constructor and property setters.
        /// </summary>
        [JsonConstructor]
        public NotificationConfiguration() { }

        /// <summary>
        /// Builds the web model from the message-bus object, converting the expanded group and
        /// template only when present so absent ones stay null.
        /// </summary>
        public NotificationConfiguration(NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationConfiguration notificationConfiguration)
        {
            AddressGroupId = notificationConfiguration.AddressGroupId;
            MessageTemplateId = notificationConfiguration.MessageTemplateId;
            IsExpanded = notificationConfiguration.IsExpanded;

            if (notificationConfiguration.AddressGroup != null)
            {
                AddressGroup = new AddressGroup(notificationConfiguration.AddressGroup);
            }

            if (notificationConfiguration.MessageTemplate != null)
            {
                MessageTemplate = new MessageTemplate(notificationConfiguration.MessageTemplate);
            }
        }

        /// <summary>
        /// IsExpanded is copied as is rather than derived from whether the inline objects are
        /// present; null inline objects stay null.
        /// </summary>
        public NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationConfiguration ToAmqpNotificationConfiguration() =>
            new NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationConfiguration
            {
                AddressGroupId = AddressGroupId,
                MessageTemplateId = MessageTemplateId,
                IsExpanded = IsExpanded,
                AddressGroup = this.AddressGroup?.ToAmqpAddressGroup(),
                MessageTemplate = this.MessageTemplate?.ToAmqpMessageTemplate()
            };
    }
}

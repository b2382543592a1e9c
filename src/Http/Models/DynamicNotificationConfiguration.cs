using Newtonsoft.Json;


namespace NationalInstruments.Skyline.Notification.Http.Models
{
    /// <summary>
    /// One pairing of address group and message template, each given by ID or supplied inline.
    /// </summary>
    public class DynamicNotificationConfiguration
    {
        /// <summary>
        /// The ID of an existing address group.
        /// </summary>
        /// <remarks>* Provide either `addressGroupId` or `addressGroup`.</remarks>
        public string AddressGroupId { get; set; }

        /// <summary>
        /// The ID of an existing message template.
        /// </summary>
        /// <remarks>* Provide either `messageTemplateId` or `messageTemplate`.</remarks>
        public string MessageTemplateId { get; set; }

        /// <summary>
        /// A dynamic address group.
        /// </summary>
        /// <remarks>* Provide either `addressGroupId` or `addressGroup`.</remarks>
        public AddressGroup AddressGroup { get; set; }

        /// <summary>
        /// A dynamic message template.
        /// </summary>
        /// <remarks>* Provide either `messageTemplateId` or `messageTemplate`.</remarks>
        public MessageTemplate MessageTemplate { get; set; }

        [JsonConstructor]
        public DynamicNotificationConfiguration() { }

        /// <summary>
        /// IsExpanded is derived rather than sent: true when either an inline address group or an
        /// inline message template is present. For example, an ID for the group plus an inline
        /// template gives true.
        /// </summary>
        public NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationConfiguration ToAmqpNotificationConfiguration() =>
            new NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.NotificationConfiguration
            {
                AddressGroupId = AddressGroupId,
                MessageTemplateId = MessageTemplateId,
                IsExpanded = AddressGroup != null || MessageTemplate != null,
                AddressGroup = this.AddressGroup?.ToAmqpAddressGroup(),
                MessageTemplate = this.MessageTemplate?.ToAmqpMessageTemplate()
            };
    }
}

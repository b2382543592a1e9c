using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.Notification.DataObjects
{
    /// <summary>
    /// Stored form of an address group. Id is kept as a BSON ObjectId, so any Id given must be a
    /// valid ObjectId string or saving fails.
    /// </summary>
    public class AddressGroupRecord
    {
        /// <summary>
        /// The objects MongoDB database id
        /// </summary>
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// The service that interprets the address group
        /// </summary>
        public string InterpretingServiceName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Properties to describe the connection used for sending this notification
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Fields used to specify the target of this notification. Supports multiple addresses per field.
        /// </summary>
        public Dictionary<string, List<string>> Fields { get; set; }

        /// <summary>
        /// List of strategies referencing this address group
        /// </summary>
        public List<string> ReferencingNotificationStrategies { get; set; }

        /// <summary>
        /// Every member is copied by reference, so the returned group shares its dictionaries and
        /// lists with this record.
        /// </summary>
        public AddressGroup ToAddressGroup()
        {
            return new AddressGroup()
            {
                Id = Id,
                InterpretingServiceName = InterpretingServiceName,
                DisplayName = DisplayName,
                Properties = Properties,
                Fields = Fields,
                ReferencingNotificationStrategies = ReferencingNotificationStrategies
            };
        }

        /// <summary>
        /// addressGroup must not be null, because reading its members throws otherwise. Its
        /// dictionaries and lists are shared, not copied.
        /// </summary>
        public AddressGroupRecord(AddressGroup addressGroup)
        {
            Id = addressGroup.Id;
            InterpretingServiceName = addressGroup.InterpretingServiceName;
            DisplayName = addressGroup.DisplayName;
            Properties = addressGroup.Properties;
            Fields = addressGroup.Fields;
            ReferencingNotificationStrategies = addressGroup.ReferencingNotificationStrategies;
        }
    }

    /// <summary>
    /// Same layout and rules as AddressGroupRecord, except that Fields maps each name to one string
    /// instead of a list.
    /// </summary>
    public class MessageTemplateRecord
    {
        /// <summary>
        /// The objects MongoDB database id
        /// </summary>
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// The service that interprets the message template
        /// </summary>
        public string InterpretingServiceName { get; set; }

        /// <summary>
        /// The display name for this message template
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Properties to describe the format for sending this notification
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Fields used to create the body of the notification that will be sent as a string
        /// </summary>
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>
        /// List of strategies referencing this message template
        /// </summary>
        public List<string> ReferencingNotificationStrategies { get; set; }

        public MessageTemplate ToMessageTemplate()
        {
            return new MessageTemplate()
            {
                Id = Id,
                InterpretingServiceName = InterpretingServiceName,
                DisplayName = DisplayName,
                Properties = Properties,
                Fields = Fields,
                ReferencingNotificationStrategies = ReferencingNotificationStrategies
            };
        }

        /// <summary>
        /// messageTemplate must not be null, and its collections are shared by reference rather
        /// than copied.
        /// </summary>
        public MessageTemplateRecord(MessageTemplate messageTemplate)
        {
            Id = messageTemplate.Id;
            InterpretingServiceName = messageTemplate.InterpretingServiceName;
            DisplayName = messageTemplate.DisplayName;
            Properties = messageTemplate.Properties;
            Fields = messageTemplate.Fields;
            ReferencingNotificationStrategies = messageTemplate.ReferencingNotificationStrategies;
        }
    }

    /// <summary>
    /// AddressGroupId and MessageTemplateId carry no ObjectId representation, so they are stored as
    /// plain strings, unlike the Id of the records.
    /// </summary>
    public class NotificationConfigurationRecord
    {
        public string AddressGroupId { get; set; }

        public string MessageTemplateId { get; set; }

        /// <summary>
        /// Determines whether the address group and message template should be resolved into their
        /// full object representations
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// The constructor sets this only when IsExpanded is true. Otherwise it stays null.
        /// </summary>
        public AddressGroupRecord AddressGroupRecord { get; set; }

        public MessageTemplateRecord MessageTemplateRecord { get; set; }

        /// <summary>
        /// The ?. operator lets unexpanded configurations, whose records are null, convert to a
        /// null AddressGroup and MessageTemplate instead of throwing.
        /// </summary>
        public SkylineMessageLibrary.NotificationMessages.NotificationConfiguration ToNotificationConfiguration()
        {
            return new SkylineMessageLibrary.NotificationMessages.NotificationConfiguration()
            {
                AddressGroupId = AddressGroupId,
                MessageTemplateId = MessageTemplateId,
                IsExpanded = IsExpanded,
                AddressGroup = this.AddressGroupRecord?.ToAddressGroup(),
                MessageTemplate = this.MessageTemplateRecord?.ToMessageTemplate()
            };
        }

        public NotificationConfigurationRecord(
            SkylineMessageLibrary.NotificationMessages.NotificationConfiguration notificationConfiguration)
        {
            AddressGroupId = notificationConfiguration.AddressGroupId;
            MessageTemplateId = notificationConfiguration.MessageTemplateId;
            IsExpanded = notificationConfiguration.IsExpanded;
            // When IsExpanded is false, any AddressGroup and MessageTemplate on the message are
            // dropped and only the two ids are kept, so ToNotificationConfiguration returns them
            // as null. When it is true, both must be non-null or the record constructors throw.
            this.AddressGroupRecord = IsExpanded
                ? new AddressGroupRecord(notificationConfiguration.AddressGroup)
                : null;
            this.MessageTemplateRecord = IsExpanded
                ? new MessageTemplateRecord(notificationConfiguration.MessageTemplate)
                : null;
        }
    }

    public class NotificationStrategyRecord
    {
        /// <summary>
        /// The objects MongoDB database id
        /// </summary>
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<NotificationConfigurationRecord> NotificationConfigurations { get; set; }

        /// <summary>
        /// Select throws ArgumentNullException if NotificationConfigurations is null. An empty list
        /// maps to an empty list.
        /// </summary>
        public SkylineMessageLibrary.NotificationMessages.NotificationStrategy ToNotificationStrategy()
        {
            return new SkylineMessageLibrary.NotificationMessages.NotificationStrategy()
            {
                Description = Description,
                DisplayName = DisplayName,
                Id = Id,
                Properties = Properties,
                NotificationConfigurations = NotificationConfigurations.Select(t =>
                    {
                        return t.ToNotificationConfiguration();
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// strategy and its NotificationConfigurations list must be non-null. Properties is shared
        /// with the message, not copied.
        /// </summary>
        public NotificationStrategyRecord(SkylineMessageLibrary.NotificationMessages.NotificationStrategy strategy)
        {
            Id = strategy.Id;
            DisplayName = strategy.DisplayName;
            Description = strategy.Description;
            Properties = strategy.Properties;
            NotificationConfigurations = strategy.NotificationConfigurations.Select(t =>
                    {
                        return new NotificationConfigurationRecord(t);
                    })
                .ToList();
        }
    }
}

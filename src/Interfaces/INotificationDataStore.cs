/*
 * Declares the storage contract for the notification service's three record kinds: address groups,
 * message templates and notification strategies. Each kind has create, single get, update, batch
 * delete and batch get. Every call returns a ResultTuple wrapping its record or outcome, and all
 * three deletes report through a shared DeleteNotificationConfigurationResult.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.Notification.DataObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Notification.Interfaces
{
    public interface INotificationDataStore
    {
        ResultTuple<AddressGroupRecord> CreateAddressGroup(AddressGroupRecord addressGroup);

        ResultTuple<AddressGroupRecord> GetAddressGroup(string id);

        /// <summary>
        /// The Updates flags say which of the following arguments to apply. The HTTP update
        /// requests set a flag only for each non-null value they received, so a clear flag marks a
        /// value the client left out.
        /// </summary>
        ResultTuple<AddressGroupRecord> UpdateAddressGroup(string id, Updates updates, string displayName, IReadOnlyDictionary<string, string> properties, Dictionary<string, List<string>> fields);

        ResultTuple<DeleteNotificationConfigurationResult> DeleteAddressGroups(IEnumerable<string> ids);

        ResultTuple<IEnumerable<AddressGroupRecord>> GetAddressGroups(IEnumerable<string> ids);

        ResultTuple<MessageTemplateRecord> CreateMessageTemplate(MessageTemplateRecord messageTemplate);

        ResultTuple<MessageTemplateRecord> GetMessageTemplate(string id);

        ResultTuple<MessageTemplateRecord> UpdateMessageTemplate(string id, Updates updates, string displayName, IReadOnlyDictionary<string, string> properties, IReadOnlyDictionary<string, string> fields);

        ResultTuple<DeleteNotificationConfigurationResult> DeleteMessageTemplates(IEnumerable<string> ids);

        ResultTuple<IEnumerable<MessageTemplateRecord>> GetMessageTemplates(IEnumerable<string> ids);

        ResultTuple<NotificationStrategyRecord> CreateNotificationStrategy(NotificationStrategyRecord notificationStrategy);

        /// <summary>
        /// expandNotificationConfigurations carries the query flag asking for each configuration's
        /// address group and message template to be included inline.
        /// </summary>
        ResultTuple<NotificationStrategyRecord> GetNotificationStrategy(string id, bool expandNotificationConfigurations);

        ResultTuple<NotificationStrategyRecord> UpdateNotificationStrategy(string id, Updates updates, string displayName, string description, IReadOnlyDictionary<string, string> properties, IEnumerable<NotificationConfiguration> notificationConfigurations);

        ResultTuple<DeleteNotificationConfigurationResult> DeleteNotificationStrategies(IReadOnlyCollection<string> ids);

        ResultTuple<IEnumerable<NotificationStrategyRecord>> GetNotificationStrategies(IEnumerable<string> ids, bool expandNotificationConfigurations);
    }
}

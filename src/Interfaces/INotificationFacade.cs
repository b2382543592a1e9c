/*
 * Declares the internal contract for managing three kinds of notification configuration (address
 * groups, message templates and notification strategies) and for applying strategies. Each kind
 * has create, get, update, batch-delete and batch-get calls. Every call takes an AuthResult. All
 * methods except ApplyNotificationStrategy wrap their value in a ResultTuple.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Notification.Interfaces
{
    internal interface INotificationFacade
    {
        ResultTuple<AddressGroup> CreateAddressGroup(AddressGroup addressGroup, AuthResult authResult);

        ResultTuple<AddressGroup> GetAddressGroup(string id, AuthResult authResult);

        /// <summary>
        /// Takes an Updates value together with each replaceable member, so the display name,
        /// properties and fields are passed in one call. Address group fields map each key to a
        /// list of strings, while message template fields map to a single string.
        /// </summary>
        ResultTuple<AddressGroup> UpdateAddressGroup(
            string id,
            Updates updates,
            string displayName,
            Dictionary<string, string> properties,
            Dictionary<string, List<string>> fields,
            AuthResult authResult);

        /// <summary>
        /// Deletes report a DeleteNotificationConfigurationResult rather than returning nothing.
        /// </summary>
        ResultTuple<DeleteNotificationConfigurationResult> DeleteAddressGroups(IEnumerable<string> ids, AuthResult authResult);

        ResultTuple<IEnumerable<AddressGroup>> GetAddressGroups(IEnumerable<string> ids, AuthResult authResult);

        ResultTuple<MessageTemplate> CreateMessageTemplate(MessageTemplate messageTemplate, AuthResult authResult);

        ResultTuple<MessageTemplate> GetMessageTemplate(string id, AuthResult authResult);

        ResultTuple<MessageTemplate> UpdateMessageTemplate(
            string id,
            Updates updates,
            string displayName,
            Dictionary<string, string> properties,
            Dictionary<string, string> fields,
            AuthResult authResult);

        ResultTuple<DeleteNotificationConfigurationResult> DeleteMessageTemplates(IEnumerable<string> ids, AuthResult authResult);

        ResultTuple<IEnumerable<MessageTemplate>> GetMessageTemplates(IEnumerable<string> ids, AuthResult authResult);

        ResultTuple<NotificationStrategy> CreateNotificationStrategy(NotificationStrategy notificationStrategy, AuthResult authResult);

        /// <summary>
        /// Unlike the other single-item getters, strategy reads take an extra
        /// expandNotificationConfigurations flag, and the batch getter takes it as well.
        /// </summary>
        ResultTuple<NotificationStrategy> GetNotificationStrategy(string id, bool expandNotificationConfigurations, AuthResult authResult);

        ResultTuple<NotificationStrategy> UpdateNotificationStrategy(
            string id,
            Updates updates, 
            string displayName,
            string description,
            Dictionary<string, string> properties,
            IEnumerable<NotificationConfiguration> notificationConfigurations,
            AuthResult authResult);

        /// <summary>
        /// Takes an IReadOnlyCollection rather than the IEnumerable used by the other batch
        /// deletes, so callers must pass an already built collection.
        /// </summary>
        ResultTuple<DeleteNotificationConfigurationResult> DeleteNotificationStrategies(IReadOnlyCollection<string> ids, AuthResult authResult);

        ResultTuple<IEnumerable<NotificationStrategy>> GetNotificationStrategies(IEnumerable<string> ids, bool expandNotificationConfigurations, AuthResult authResult);

        ResultTuple<ApplyNotificationStrategiesResult> ApplyNotificationStrategies(IEnumerable<string> ids, Dictionary<string, string> messageTemplateSubstitutionFields, AuthResult authResult);

        /// <summary>
        /// Takes an already loaded NotificationStrategy object instead of ids, and returns only an
        /// Error rather than a ResultTuple.
        /// </summary>
        Error ApplyNotificationStrategy(NotificationStrategy strategy, Dictionary<string, string> messageTemplateSubstitutionFields, AuthResult authResult);
    }
}

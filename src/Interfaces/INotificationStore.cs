using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.Notification.Interfaces
{
    /// <summary>
    /// Interface that describes the storing function of the notification service storage layer.
    /// </summary>
    public interface INotificationStore
    {
        /// <summary>
        ///     Updates configuration in the data store
        /// </summary>
        /// <param name="sections">configuration data value list</param>
        /// <returns>error message</returns>
        Error TrySetConfiguration(List<SectionKeyValues> sections);

        /// <summary>
        /// Creates an AddressGroup
        /// </summary>
        /// <param name="addressGroup">AddressGroup data to be saved</param>
        /// <returns>A tuple of error message and AddressGroup model. Error message is null if operation succeeds.</returns>
        ResultTuple<AddressGroup> CreateAddressGroup(AddressGroup addressGroup);

        /// <summary>
        /// Gets an AddressGroup
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <returns>A tuple of error message and AddressGroup model. Error message is null if operation succeeds.</returns>
        ResultTuple<AddressGroup> GetAddressGroup(string id);

        /// <summary>
        /// Updates an Address Group
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <param name="updates">A flag indicating the type of update method specified.</param>
        /// <param name="displayName">Address Group's display name to update. Will not be updated if passed as null.</param>
        /// <param name="properties">Address Group's properties to update. Will not be updated if passed as null.</param>
        /// <param name="fields">Address Group's fields to update. Will not be updated if passed as null.</param>
        /// <returns>A tuple of error message and updated Address Group model. Error message is null if operation succeeds.</returns>
        ResultTuple<AddressGroup> UpdateAddressGroup(string id, Updates updates, string displayName, Dictionary<string, string> properties, Dictionary<string, List<string>> fields);

        /// <summary>
        /// Deletes an AddressGroup
        /// </summary>
        /// <param name="ids">The IDs of the AddressGroup to delete</param>
        /// <param name="deleted">The IDs of the Address Groups that were deleted</param>
        /// <param name="notFound">The IDs of the Address Groups that were not found.</param>
        /// <returns>
        /// Error message.  Value is null on success or if the record is not found.
        /// </returns>
        Error DeleteAddressGroups(List<string> ids, out List<string> deleted, out List<string> notFound);

        /// <summary>
        /// Gets a list of AddressGroup
        /// </summary>
        /// <param name="ids">The ids of the Address Group to get</param>
        /// <returns>A tuple of Address Group information and error message. Error message is null if operation succeeds.</returns>
        ResultTuple<List<AddressGroup>> GetAddressGroups(List<string> ids);

        /// <summary>
        ///     Creates a Message Template
        /// </summary>
        /// <param name="messageTemplate">MessageTemplate data to be saved</param>
        /// <returns>A tuple of error message and MessageTemplate model. Error message is null if operation succeeds.</returns>
        ResultTuple<MessageTemplate> CreateMessageTemplate(MessageTemplate messageTemplate);

        /// <summary>
        /// Gets a Message Template
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <returns>A tuple of error message and Message Template model. Error message is null if operation succeeds.</returns>
        ResultTuple<MessageTemplate> GetMessageTemplate(string id);

        /// <summary>
        /// Updates an Message Template
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <param name="updates">A flag indicating the type of update method specified.</param>
        /// <param name="displayName">Message Template's display name to update. Will not be updated if passed as null.</param>
        /// <param name="properties">Message Template's properties to update. Will not be updated if passed as null.</param>
        /// <param name="fields">Message Template's fields to update. Will not be updated if passed as null.</param>
        /// <returns>A tuple of error message and updated Message Template model. Error message is null if operation succeeds.</returns>
        ResultTuple<MessageTemplate> UpdateMessageTemplate(string id, Updates updates, string displayName, Dictionary<string, string> properties, Dictionary<string, string> fields);

        /// <summary>
        /// Deletes Message Templates
        /// </summary>
        /// <param name="ids">The IDs of the Message Templates to delete</param>
        /// <param name="deleted">The IDs of the Message Templates that were deleted</param>
        /// <param name="notFound">The IDs of the Message Templates that were not found.</param>
        /// <returns>
        /// Error message.  Value is null on success or if the record is not found.
        /// </returns>
        Error DeleteMessageTemplates(List<string> ids, out List<string> deleted, out List<string> notFound);

        /// <summary>
        /// Gets a list of Message Templates
        /// </summary>
        /// <param name="ids">The ids of the Message Template to get</param>
        /// <returns>A tuple of Message Template information and error message. Error message is null if operation succeeds.</returns>
        ResultTuple<List<MessageTemplate>> GetMessageTemplates(List<string> ids);
        /// <summary>
        /// Creates a Notification Strategy
        /// </summary>
        /// <param name="notificationStrategy">NotificationStrategy data to be saved</param>
        /// <returns>A tuple of error message and Notification Strategy model. Error message is null if operation succeeds.</returns>
        ResultTuple<NotificationStrategy> CreateNotificationStrategy(NotificationStrategy notificationStrategy);

        /// <summary>
        /// Gets a Notification Strategy
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <param name="expandNotificationConfigurations">Flag to determine whether or not to expand Notification Configurations with full Address Groups</param>
        /// <returns>A tuple of error message and Notification Strategy model. Error message is null if operation succeeds.</returns>
        ResultTuple<NotificationStrategy> GetNotificationStrategy(string id, bool expandNotificationConfigurations);

        /// <summary>
        /// Updates an Notification Strategy
        /// </summary>
        /// <param name="id">id of the record in the data store.</param>
        /// <param name="updates">A flag indicating the type of update method specified.</param>
        /// <param name="displayName">Notification Strategy's display name to update. Will not be updated if passed as null.</param>
        /// <param name="description">Notification Strategy's description to update. Will not be updated if passed as null.</param>
        /// <param name="properties">Notification Strategy's properties to update. Will not be updated if passed as null.</param>
        /// <param name="notificationConfigurations">Notification Strategy's notification configurations to update. Will not be updated if passed as null.</param>
        /// <returns>A tuple of error message and updated Notification Strategy model. Error message is null if operation succeeds.</returns>
        ResultTuple<NotificationStrategy> UpdateNotificationStrategy(string id, Updates updates, string displayName, string description, Dictionary<string, string> properties, List<NotificationConfiguration> notificationConfigurations);

        /// <summary>
        /// Deletes Notification Strategies
        /// </summary>
        /// <param name="ids">The IDs of the Notification Strategies to delete</param>
        /// <param name="deleted">The IDs of the Notification Strategies that were deleted</param>
        /// <param name="notFound">The IDs of the Notification Strategies that were not found.</param>
        /// <returns>
        /// Error message.  Value is null on success or if the record is not found.
        /// </returns>
        Error DeleteNotificationStrategies(List<string> ids, out List<string> deleted, out List<string> notFound);

        /// <summary>
        /// Gets a list of Notification Strategies
        /// </summary>
        /// <param name="ids">The ids of the Notification Strategy to get</param>
        /// <param name="expandNotificationConfigurations">Flag to determine whether or not to expand Notification Configurations with full Address Groups</param>
        /// <returns>A tuple of Notification Strategy information and error message. Error message is null if operation succeeds.</returns>
        ResultTuple<List<NotificationStrategy>> GetNotificationStrategies(List<string> ids, bool expandNotificationConfigurations);
    }
}

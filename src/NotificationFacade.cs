/*
 * Handles address groups, message templates and notification strategies by checking the caller's
 * permission, validating ids and payloads, and passing the work to the data store, which hands
 * back records that are converted to public objects. The fields of address groups and message
 * templates are sent over the message bus to the interpreting service each one names, and the
 * fields that service returns replace the caller's before storage. A strategy holds configurations
 * that each link one address group to one message template; both must exist and use the same
 * interpreting service. Applying a strategy loads any group or template it names only by id,
 * substitutes the caller's values into the template fields, and publishes one send request per
 * configuration, stopping at the first error. Every public operation checks authorization before
 * any validation or store access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.Notification.DataObjects;
using NationalInstruments.Skyline.Notification.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.MessageExtensions;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Notification
{
    /// <inheritdoc/>
    public class NotificationFacade : INotificationFacade
    {
        /// <summary>
        /// Message bus connection to the interpreting services, used both to validate address group
        /// and message template fields and to send notifications.
        /// </summary>
        private readonly IAmqpServiceCommunicator _communicator;
        /// <summary>
        /// Persistence for address groups, message templates and strategies; every read and write
        /// here goes through it, including the lookups made while validating strategy
        /// configurations.
        /// </summary>
        private readonly INotificationDataStore _dataStore;
        /// <summary>
        /// Used only to log the database or timeout exceptions caught while validating strategy
        /// configurations.
        /// </summary>
        private readonly ITraceLogger _traceLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationFacade"/> class.
        /// </summary>
        public NotificationFacade(INotificationDataStore dataStore, ITraceLogger traceLogger, IAmqpServiceCommunicator communicator)
        {
            // Dependencies are stored as given with no null checks, so a null argument shows up
            // later, in the first method that uses it.
            _communicator = communicator;
            _dataStore = dataStore;
            _traceLogger = traceLogger;
        }

        /// <inheritdoc/>
        public ResultTuple<AddressGroup> CreateAddressGroup(AddressGroup addressGroup, AuthResult authResult)
        {
            // Authorization comes before every other check, so an unauthorized caller gets the
            // unauthorized result even for a null or invalid group.
            if (!Authorization.IsCreateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<AddressGroup>();
            }

            // A null group is rejected here so that its interpreting service name and fields can
            // be read safely below.
            if (addressGroup == null)
            {
                return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationMissingAddressGroup));
            }

            // The interpreting service named by the group validates its fields; on success it
            // returns a normalized field dictionary, which then replaces the caller's fields.
            var validatePluginResult = ValidateAddressGroup(addressGroup.InterpretingServiceName, addressGroup.Fields);
            if (validatePluginResult.HasError)
            {
                return new ResultTuple<AddressGroup>(validatePluginResult.Error);
            }

            addressGroup.Fields = validatePluginResult.Result;
            // Any id the caller supplied is overwritten with a newly generated ObjectId string, so
            // a created group always has an id in the format ValidateId accepts.
            addressGroup.Id = ObjectId.GenerateNewId().ToString();
            // The list of referencing strategies is reset to empty, so a new group starts
            // unreferenced whatever the caller sent.
            addressGroup.ReferencingNotificationStrategies = new List<string>();
            // The record the store returns, not the input object, is converted and returned, so
            // the caller sees what was saved.
            var result = _dataStore.CreateAddressGroup(new AddressGroupRecord(addressGroup));
            return result.HasError ? new ResultTuple<AddressGroup>(result.Error) : new ResultTuple<AddressGroup>(result.Result.ToAddressGroup());
        }

        /// <inheritdoc/>
        public ResultTuple<AddressGroup> GetAddressGroup(string id, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<AddressGroup>();
            }

            // Null, empty and non-ObjectId ids are rejected before the store is queried.
            var idValidationError = ValidateId(id);
            if (idValidationError != null)
            {
                return new ResultTuple<AddressGroup>(idValidationError);
            }

            var result = _dataStore.GetAddressGroup(id);
            return result.HasError ? new ResultTuple<AddressGroup>(result.Error) : new ResultTuple<AddressGroup>(result.Result.ToAddressGroup());
        }

        /// <inheritdoc/>
        public ResultTuple<AddressGroup> UpdateAddressGroup(string id, Updates updates, string displayName, Dictionary<string, string> properties, Dictionary<string, List<string>> fields, AuthResult authResult)
        {
            if (!Authorization.IsUpdateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<AddressGroup>();
            }

            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<AddressGroup>(validationError);
            }

            // The existing group is loaded first, both to report a not-found error carrying the id
            // and to supply its interpreting service name, which is not an update argument and so
            // comes only from the stored group.
            var resultPreUpdate = _dataStore.GetAddressGroup(id);
            if (resultPreUpdate.HasError)
            {
                return new ResultTuple<AddressGroup>(resultPreUpdate.Error);
            }

            var addressGroup = resultPreUpdate.Result;
            if (addressGroup == null)
            {
                return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationAddressGroupNotFound, id));
            }

            // Updates is tested as a flag set: fields are revalidated by the group's interpreting
            // service only when Fields is set. Without that flag the fields argument reaches the
            // store unvalidated, and the store decides which arguments to apply.
            if (updates.HasFlag(Updates.Fields))
            {
                var validatePluginResult = ValidateAddressGroup(addressGroup.InterpretingServiceName, fields);
                if (validatePluginResult.HasError)
                {
                    return new ResultTuple<AddressGroup>(validatePluginResult.Error);
                }

                fields = validatePluginResult.Result;
            }

            // Only the fields may have been replaced by their validated form; displayName and
            // properties go to the store exactly as passed.
            var result = _dataStore.UpdateAddressGroup(id, updates, displayName, properties, fields);

            return result.HasError ? new ResultTuple<AddressGroup>(result.Error) : new ResultTuple<AddressGroup>(result.Result.ToAddressGroup());
        }

        /// <inheritdoc/>
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteAddressGroups(IEnumerable<string> ids, AuthResult authResult)
        {
            if (!Authorization.IsDeleteAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<DeleteNotificationConfigurationResult>();
            }

            // ValidateIds returns the error for the first bad id; a null ids sequence passes and
            // is handed to the store as is.
            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<DeleteNotificationConfigurationResult>(idsValidationErrors);
            }

            // The store's result, error included, is returned directly with no conversion.
            return _dataStore.DeleteAddressGroups(ids);
        }

        /// <inheritdoc/>
        public ResultTuple<IEnumerable<AddressGroup>> GetAddressGroups(IEnumerable<string> ids, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<IEnumerable<AddressGroup>>();
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<IEnumerable<AddressGroup>>(idsValidationErrors);
            }

            // Select converts records lazily, so each conversion runs only when the caller
            // enumerates the result.
            var result = _dataStore.GetAddressGroups(ids);
            return result.HasError
                       ? new ResultTuple<IEnumerable<AddressGroup>>(result.Error)
                       : new ResultTuple<IEnumerable<AddressGroup>>(result.Result.Select(t => t.ToAddressGroup()));
        }

        /// <inheritdoc/>
        public ResultTuple<MessageTemplate> CreateMessageTemplate(MessageTemplate messageTemplate, AuthResult authResult)
        {
            if (!Authorization.IsCreateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<MessageTemplate>();
            }

            // A null template is rejected before its interpreting service name and fields are
            // read.
            if (messageTemplate == null)
            {
                return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationMissingMessageTemplate));
            }

            // Template fields are a flat string-to-string map, unlike the list-valued address
            // group fields, and are validated by the template's interpreting service before
            // storage.
            var validatePluginResult = ValidateMessageTemplate(messageTemplate.InterpretingServiceName, messageTemplate.Fields);
            if (validatePluginResult.HasError)
            {
                return new ResultTuple<MessageTemplate>(validatePluginResult.Error);
            }

            messageTemplate.Fields = validatePluginResult.Result;
            // As with address groups, the id is always generated here and the referencing
            // strategies start empty.
            messageTemplate.Id = ObjectId.GenerateNewId().ToString();
            messageTemplate.ReferencingNotificationStrategies = new List<string>();
            var result = _dataStore.CreateMessageTemplate(new MessageTemplateRecord(messageTemplate));
            return result.HasError ? new ResultTuple<MessageTemplate>(result.Error) : new ResultTuple<MessageTemplate>(result.Result.ToMessageTemplate());
        }

        /// <inheritdoc/>
        public ResultTuple<MessageTemplate> GetMessageTemplate(string id, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<MessageTemplate>();
            }

            var idValidationError = ValidateId(id);
            if (idValidationError != null)
            {
                return new ResultTuple<MessageTemplate>(idValidationError);
            }

            var result = _dataStore.GetMessageTemplate(id);
            return result.HasError ? new ResultTuple<MessageTemplate>(result.Error) : new ResultTuple<MessageTemplate>(result.Result.ToMessageTemplate());
        }

        /// <inheritdoc/>
        public ResultTuple<MessageTemplate> UpdateMessageTemplate(string id, Updates updates, string displayName, Dictionary<string, string> properties, Dictionary<string, string> fields, AuthResult authResult)
        {
            if (!Authorization.IsUpdateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<MessageTemplate>();
            }

            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<MessageTemplate>(validationError);
            }

            // The stored template supplies the interpreting service used to revalidate the fields.
            var resultPreUpdate = _dataStore.GetMessageTemplate(id);
            if (resultPreUpdate.HasError)
            {
                return new ResultTuple<MessageTemplate>(resultPreUpdate.Error);
            }

            var messageTemplate = resultPreUpdate.Result;
            if (messageTemplate == null)
            {
                return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound, id));
            }

            // Same flag rule as for address groups: fields are revalidated only when Fields is in
            // updates.
            if (updates.HasFlag(Updates.Fields))
            {
                var validatePluginResult = ValidateMessageTemplate(messageTemplate.InterpretingServiceName, fields);
                if (validatePluginResult.HasError)
                {
                    return new ResultTuple<MessageTemplate>(validatePluginResult.Error);
                }

                fields = validatePluginResult.Result;
            }

            var result = _dataStore.UpdateMessageTemplate(id, updates, displayName, properties, fields);
            return result.HasError ? new ResultTuple<MessageTemplate>(result.Error) : new ResultTuple<MessageTemplate>(result.Result.ToMessageTemplate());
        }

        /// <inheritdoc/>
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteMessageTemplates(IEnumerable<string> ids, AuthResult authResult)
        {
            if (!Authorization.IsDeleteAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<DeleteNotificationConfigurationResult>();
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<DeleteNotificationConfigurationResult>(idsValidationErrors);
            }

            // The store's delete result is returned unchanged.
            return _dataStore.DeleteMessageTemplates(ids);
        }

        /// <inheritdoc/>
        public ResultTuple<IEnumerable<MessageTemplate>> GetMessageTemplates(IEnumerable<string> ids, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<IEnumerable<MessageTemplate>>();
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<IEnumerable<MessageTemplate>>(idsValidationErrors);
            }

            // Templates are read only after every id has passed ValidateIds.
            var result = _dataStore.GetMessageTemplates(ids);
            return result.HasError
                       ? new ResultTuple<IEnumerable<MessageTemplate>>(result.Error)
                       : new ResultTuple<IEnumerable<MessageTemplate>>(result.Result.Select(t => t.ToMessageTemplate()));
        }

        /// <inheritdoc/>
        public ResultTuple<NotificationStrategy> CreateNotificationStrategy(NotificationStrategy notificationStrategy, AuthResult authResult)
        {
            if (!Authorization.IsCreateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<NotificationStrategy>();
            }

            // A null strategy is rejected before its configurations are read.
            if (notificationStrategy == null)
            {
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationMissingNotificationStrategy));
            }

            // Every configuration must name an existing address group and message template that
            // use the same interpreting service; the error for the first failing configuration is
            // returned.
            var validationResult = ValidateNotificationConfigs(notificationStrategy.NotificationConfigurations);
            if (validationResult != null)
            {
                return new ResultTuple<NotificationStrategy>(validationResult);
            }

            // Only the id is generated here; unlike groups and templates, no referencing list is
            // reset.
            notificationStrategy.Id = ObjectId.GenerateNewId().ToString();
            var result = _dataStore.CreateNotificationStrategy(new NotificationStrategyRecord(notificationStrategy));
            return result.HasError ? new ResultTuple<NotificationStrategy>(result.Error) : new ResultTuple<NotificationStrategy>(result.Result.ToNotificationStrategy());
        }

        /// <inheritdoc/>
        public ResultTuple<NotificationStrategy> GetNotificationStrategy(string id, bool expandNotificationConfigurations, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<NotificationStrategy>();
            }

            var idValidationError = ValidateId(id);
            if (idValidationError != null)
            {
                return new ResultTuple<NotificationStrategy>(idValidationError);
            }

            // expandNotificationConfigurations is passed straight through, and the store decides
            // whether configurations carry their full address group and template.
            var result = _dataStore.GetNotificationStrategy(id, expandNotificationConfigurations);
            return result.HasError
                       ? new ResultTuple<NotificationStrategy>(result.Error)
                       : new ResultTuple<NotificationStrategy>(result.Result.ToNotificationStrategy());
        }

        /// <inheritdoc/>
        public ResultTuple<NotificationStrategy> UpdateNotificationStrategy(string id, Updates updates, string displayName, string description, Dictionary<string, string> properties, IEnumerable<NotificationConfiguration> notificationConfigurations, AuthResult authResult)
        {
            if (!Authorization.IsUpdateAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<NotificationStrategy>();
            }

            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<NotificationStrategy>(validationError);
            }

            // A null configuration list is treated as empty, so it passes validation and the store
            // receives an empty list rather than null.
            notificationConfigurations = notificationConfigurations ?? new List<NotificationConfiguration>();
            // Configurations are validated before the strategy's existence is checked, so bad
            // configurations are reported even when the id matches no strategy.
            validationError = ValidateNotificationConfigs(notificationConfigurations);
            if (validationError != null)
            {
                return new ResultTuple<NotificationStrategy>(validationError);
            }

            // The strategy is read without expansion only to confirm it exists; its content is not
            // used.
            var resultPreUpdate = _dataStore.GetNotificationStrategy(id, false);
            if (resultPreUpdate.HasError)
            {
                return new ResultTuple<NotificationStrategy>(resultPreUpdate.Error);
            }

            if (resultPreUpdate.Result == null)
            {
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
            }

            // The already validated configurations, never null at this point, are passed with the
            // other arguments for the store to apply according to updates.
            var result = _dataStore.UpdateNotificationStrategy(id, updates, displayName, description, properties, notificationConfigurations);

            return result.HasError ? new ResultTuple<NotificationStrategy>(result.Error) : new ResultTuple<NotificationStrategy>(result.Result.ToNotificationStrategy());
        }

        /// <inheritdoc/>
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteNotificationStrategies(IReadOnlyCollection<string> ids, AuthResult authResult)
        {
            if (!Authorization.IsDeleteAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<DeleteNotificationConfigurationResult>();
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<DeleteNotificationConfigurationResult>(idsValidationErrors);
            }

            // The store's delete result is returned unchanged once every id has a valid format.
            return _dataStore.DeleteNotificationStrategies(ids);
        }

        /// <inheritdoc/>
        public ResultTuple<IEnumerable<NotificationStrategy>> GetNotificationStrategies(IEnumerable<string> ids, bool expandNotificationConfigurations, AuthResult authResult)
        {
            if (!Authorization.IsReadAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<IEnumerable<NotificationStrategy>>();
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<IEnumerable<NotificationStrategy>>(idsValidationErrors);
            }

            // The expansion flag is passed through unchanged, as in GetNotificationStrategy.
            var result = _dataStore.GetNotificationStrategies(ids, expandNotificationConfigurations);
            return result.HasError
                       ? new ResultTuple<IEnumerable<NotificationStrategy>>(result.Error)
                       : new ResultTuple<IEnumerable<NotificationStrategy>>(result.Result.Select(t => t.ToNotificationStrategy()));
        }

        /// <inheritdoc/>
        public ResultTuple<ApplyNotificationStrategiesResult> ApplyNotificationStrategies(IEnumerable<string> ids, Dictionary<string, string> messageTemplateSubstitutionFields, AuthResult authResult)
        {
            // Applying strategies needs its own permission, separate from read access.
            if (!Authorization.IsApplyAllowed(authResult))
            {
                return Authorization.CreateUnauthorizedResult<ApplyNotificationStrategiesResult>();
            }

            // A null or empty id list returns an empty result without touching the store or the
            // message bus.
            if (ids == null || !ids.Any())
            {
                return new ResultTuple<ApplyNotificationStrategiesResult>(new ApplyNotificationStrategiesResult());
            }

            var idsValidationErrors = ValidateIds(ids);
            if (idsValidationErrors != null)
            {
                return new ResultTuple<ApplyNotificationStrategiesResult>(idsValidationErrors);
            }

            // The ids are materialized once with ToList, and the strategies are requested with
            // expansion, so ExpandConfiguration later loads only the parts that are still null.
            var getNotificationStrategiesResult = _dataStore.GetNotificationStrategies(ids.ToList(), true);
            if (getNotificationStrategiesResult.HasError)
            {
                return new ResultTuple<ApplyNotificationStrategiesResult>(getNotificationStrategiesResult.Error);
            }

            var strategies = getNotificationStrategiesResult.Result.Select(s => s.ToNotificationStrategy()).ToList();

            // Strategies are applied in the order the store returned them, and processing stops at
            // the first error. Notifications already sent for earlier strategies or configurations
            // are not undone, and the caller gets only the error, not a result.
            foreach (var strategy in strategies)
            {
                var error = ApplyNotificationStrategyNoAuthCheck(strategy, messageTemplateSubstitutionFields);
                if (error != null)
                {
                    return new ResultTuple<ApplyNotificationStrategiesResult>(error);
                }
            }

            // On success the result is built from the requested ids and the loaded strategies,
            // whose configurations may now hold loaded groups and templates.
            return new ResultTuple<ApplyNotificationStrategiesResult>(new ApplyNotificationStrategiesResult(ids, strategies));
        }

        /// <inheritdoc/>
        public Error ApplyNotificationStrategy(NotificationStrategy strategy, Dictionary<string, string> messageTemplateSubstitutionFields, AuthResult authResult)
        {
            // Applies one strategy the caller already holds; after the permission check it follows
            // the same send path as ApplyNotificationStrategies and returns null on success.
            if (!Authorization.IsApplyAllowed(authResult))
            {
                return Authorization.UnauthorizedError;
            }

            return ApplyNotificationStrategyNoAuthCheck(strategy, messageTemplateSubstitutionFields);
        }

        /// <summary>
        /// Sends address group fields to the named interpreting service over the message bus and
        /// returns either the fields that service sends back or its error.
        /// </summary>
        private ResultTuple<Dictionary<string, List<string>>> ValidateAddressGroup(string interpretingServiceName, Dictionary<string, List<string>> fields)
        {
            // After plugin is validated, use correctly formatted key -> value dictionary
            var request = new NotificationValidateAddressGroupRequest(interpretingServiceName, fields);
            // A null from PublishRequest or from the response conversion is treated as the
            // interpreting service not responding.
            var response = _communicator.PublishRequest(request)?.ToNotificationValidateAddressGroupResponse();
            if (response == null)
            {
                return new ResultTuple<Dictionary<string, List<string>>>(new Error(NotificationErrorCodes.NotificationInterpretingServiceDidNotRespond));
            }

            // On success the service's Fields are returned, not the input, which is why callers
            // replace their fields with this result.
            return !response.HasError ? new ResultTuple<Dictionary<string, List<string>>>(response.Fields) : new ResultTuple<Dictionary<string, List<string>>>(response.Error);
        }

        /// <summary>
        /// Same request and reply flow as ValidateAddressGroup, applied to the flat field map of a
        /// message template.
        /// </summary>
        private ResultTuple<Dictionary<string, string>> ValidateMessageTemplate(string interpretingServiceName, Dictionary<string, string> fields)
        {
            var request = new NotificationValidateMessageTemplateRequest(interpretingServiceName, fields);
            var response = _communicator.PublishRequest(request)?.ToNotificationValidateMessageTemplateResponse();
            if (response == null)
            {
                return new ResultTuple<Dictionary<string, string>>(new Error(NotificationErrorCodes.NotificationInterpretingServiceDidNotRespond));
            }

            return !response.HasError ? new ResultTuple<Dictionary<string, string>>(response.Fields) : new ResultTuple<Dictionary<string, string>>(response.Error);
        }

        /// <summary>
        /// Returns null when every configuration is valid, otherwise the error for the first
        /// invalid one; an empty sequence is valid.
        /// </summary>
        private Error ValidateNotificationConfigs(IEnumerable<NotificationConfiguration> notificationConfigurations)
        {
            try
            {
                foreach (var notificationConfig in notificationConfigurations)
                {
                    // Missing ids are checked first so that they get their own error codes rather
                    // than the generic empty-id code ValidateIds would return.
                    if (string.IsNullOrEmpty(notificationConfig.AddressGroupId))
                    {
                        return new Error(NotificationErrorCodes.NotificationMissingAddressGroupId);
                    }

                    if (string.IsNullOrEmpty(notificationConfig.MessageTemplateId))
                    {
                        return new Error(NotificationErrorCodes.NotificationMissingMessageTemplateId);
                    }

                    // Both ids must parse as ObjectIds before either is looked up in the store.
                    var idValidationError = ValidateIds(new[] { notificationConfig.AddressGroupId, notificationConfig.MessageTemplateId });
                    if (idValidationError != null)
                    {
                        return idValidationError;
                    }

                    // Any store error on lookup is reported as not found with the id, and the
                    // store's own error is dropped; ExpandConfiguration passes store errors
                    // through instead.
                    var getAddressGroupResult = _dataStore.GetAddressGroup(notificationConfig.AddressGroupId);
                    if (getAddressGroupResult.HasError)
                    {
                        return new Error(NotificationErrorCodes.NotificationAddressGroupNotFound, notificationConfig.AddressGroupId);
                    }

                    var getMessageTemplateResult = _dataStore.GetMessageTemplate(notificationConfig.MessageTemplateId);
                    if (getMessageTemplateResult.HasError)
                    {
                        return new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound, notificationConfig.MessageTemplateId);
                    }

                    // The ordinal comparison is exact and case-sensitive; for example, a group for
                    // "Email" and a template for "email" are rejected as incompatible.
                    if (!getAddressGroupResult.Result.InterpretingServiceName.Equals(getMessageTemplateResult.Result.InterpretingServiceName, StringComparison.Ordinal))
                    {
                        return new Error(NotificationErrorCodes.NotificationIncompatibleAddressGroupAndMessageTemplate);
                    }
                }

                return null;
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                // The exception filter catches only MongoException and TimeoutException; these are
                // logged in full and reported as a generic database error, while other exceptions
                // propagate to the caller.
                _traceLogger.Error($"Error while iterating through address groups and message templates in the database: {ex}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Returns null for a valid id. A null or empty id gives nullOrEmptyErrorCode when one is
        /// passed, else the generic empty-id code; any other string must parse as an ObjectId (24
        /// hex digits), so "abc" gives NotificationInvalidId carrying "abc".
        /// </summary>
        private static Error ValidateId(string id, ErrorCode nullOrEmptyErrorCode = null)
        {
            if (string.IsNullOrEmpty(id))
            {
                return new Error(nullOrEmptyErrorCode ?? NotificationErrorCodes.NotificationEmptyId);
            }

            if (!ObjectId.TryParse(id, out _))
            {
                return new Error(NotificationErrorCodes.NotificationInvalidId, id);
            }

            return null;
        }

        /// <summary>
        /// Returns the error for the first invalid id in sequence order, or null. Both a null and
        /// an empty sequence count as valid, so callers handle empty input themselves, as
        /// ApplyNotificationStrategies does.
        /// </summary>
        private static Error ValidateIds(IEnumerable<string> ids)
        {
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    var error = ValidateId(id);
                    if (error != null)
                    {
                        return error;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sends one notification per configuration of the strategy, after loading any address
        /// group or template it holds only as an id; returns null when every send succeeds,
        /// otherwise the first error.
        /// </summary>
        private Error ApplyNotificationStrategyNoAuthCheck(NotificationStrategy strategy, Dictionary<string, string> messageTemplateSubstitutionFields)
        {
            // Expansion finishes before any send, so a strategy with a group or template that
            // cannot be loaded sends nothing at all.
            var expandResult = ExpandConfigurations(strategy);
            if (expandResult.HasError)
            {
                return expandResult.Error;
            }

            foreach (var notificationConfiguration in expandResult.Result)
            {
                // The request goes to the address group's interpreting service with the group's
                // fields and a substituted copy of the template fields; the template's own fields
                // are not modified.
                var request = new NotificationSendNotificationRequest(
                    notificationConfiguration.AddressGroup.InterpretingServiceName,
                    notificationConfiguration.AddressGroup.Fields,
                    SubstituteValuesIntoMessageTemplate(notificationConfiguration.MessageTemplate.Fields, messageTemplateSubstitutionFields));
                // A null reply is reported as no response and names the interpreting service; a
                // reply with an error ends the loop, so later configurations are not sent.
                var response = _communicator.PublishRequest(request)?.ToNotificationSendNotificationResponse();
                if (response == null)
                {
                    return new Error(NotificationErrorCodes.NotificationInterpretingServiceDidNotRespond, notificationConfiguration.AddressGroup.InterpretingServiceName);
                }

                if (response.HasError)
                {
                    return response.Error;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new dictionary with the template's keys, passing each value through
        /// RegexUtility.ExpandTemplatedString with the caller's substitution map; an empty template
        /// gives an empty dictionary. How placeholders are matched, and what happens to unmatched
        /// ones, is up to that utility.
        /// </summary>
        private static Dictionary<string, string> SubstituteValuesIntoMessageTemplate(Dictionary<string, string> messageTemplate, Dictionary<string, string> messageTemplateSubstitutionFields)
        {
            var resultMessageTemplate = new Dictionary<string, string>();
            foreach (var keyField in messageTemplate)
            {
                resultMessageTemplate[keyField.Key] = RegexUtility.ExpandTemplatedString(keyField.Value, messageTemplateSubstitutionFields);
            }

            return resultMessageTemplate;
        }

        /// <summary>
        /// Expands configurations in order and returns either the first error or the list of
        /// expanded configurations, presized to the configuration count.
        /// </summary>
        private ResultTuple<List<NotificationConfiguration>> ExpandConfigurations(NotificationStrategy strategy)
        {
            var result = new List<NotificationConfiguration>(strategy.NotificationConfigurations.Count);
            foreach (var configuration in strategy.NotificationConfigurations)
            {
                var expandConfigurationResult = ExpandConfiguration(configuration);
                if (expandConfigurationResult.HasError)
                {
                    return new ResultTuple<List<NotificationConfiguration>>(expandConfigurationResult.Error);
                }

                result.Add(expandConfigurationResult.Result);
            }

            return new ResultTuple<List<NotificationConfiguration>>(result);
        }

        /// <summary>
        /// Loads a configuration's address group and message template by id when they are null, and
        /// returns the same object. The configuration is changed in place, so the strategy passed
        /// to ApplyNotificationStrategy holds the loaded objects afterwards.
        /// </summary>
        private ResultTuple<NotificationConfiguration> ExpandConfiguration(NotificationConfiguration configuration)
        {
            if (configuration.AddressGroup == null)
            {
                // A null or empty AddressGroupId is reported as a missing address group rather
                // than an empty id, because both the object and its id are absent.
                var idValidationError = ValidateId(configuration.AddressGroupId, NotificationErrorCodes.NotificationMissingAddressGroup);
                if (idValidationError != null)
                {
                    return new ResultTuple<NotificationConfiguration>(idValidationError);
                }

                var getAddressGroupResult = _dataStore.GetAddressGroup(configuration.AddressGroupId);
                if (getAddressGroupResult.HasError)
                {
                    return new ResultTuple<NotificationConfiguration>(getAddressGroupResult.Error);
                }

                // IsExpanded is set only when a part is loaded here; a configuration that already
                // held both objects keeps its existing IsExpanded value.
                configuration.AddressGroup = getAddressGroupResult.Result.ToAddressGroup();
                configuration.IsExpanded = true;
            }

            if (configuration.MessageTemplate == null)
            {
                // As for the address group, a missing template id is reported as a missing message
                // template.
                var idValidationError = ValidateId(configuration.MessageTemplateId, NotificationErrorCodes.NotificationMissingMessageTemplate);
                if (idValidationError != null)
                {
                    return new ResultTuple<NotificationConfiguration>(idValidationError);
                }

                var getMessageTemplateResult = _dataStore.GetMessageTemplate(configuration.MessageTemplateId);
                if (getMessageTemplateResult.HasError)
                {
                    return new ResultTuple<NotificationConfiguration>(getMessageTemplateResult.Error);
                }

                // The loaded template replaces the null one, and its fields are what the send
                // request substitutes into.
                configuration.MessageTemplate = getMessageTemplateResult.Result.ToMessageTemplate();
                configuration.IsExpanded = true;
            }

            return new ResultTuple<NotificationConfiguration>(configuration);
        }
    }
}

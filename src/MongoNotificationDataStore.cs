/*
 * Keeps the notification service's address groups, message templates and notification strategies
 * in three MongoDB collections, and reports results as ResultTuple values that hold either a
 * record or an Error. The constructor builds the client from the configuration dictionary, checks
 * the connection and binds the collections; only constructor failures are thrown, and later
 * MongoException or TimeoutException failures are logged and returned as
 * NotificationDatabaseError. A strategy points at groups and templates by id through its
 * NotificationConfigurations, and each group and template keeps the referring strategy ids in
 * ReferencingNotificationStrategies. Creating, replacing or deleting strategies updates those
 * back-references, and deleting a group or template strips the matching configurations from every
 * strategy listed there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.Notification.DataObjects;
using NationalInstruments.Skyline.Notification.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.Notification
{
    /// <summary>
    /// Class wrapping access to MongoDB
    /// </summary>
    public class MongoNotificationDataStore : INotificationDataStore
    {
        /// <summary>
        /// These values are handed to MongoConnectionSettings together with the caller's
        /// configuration dictionary when the connection string and database name are worked out.
        /// </summary>
        private const string DefaultMongoUser = "ninotification";
        private const string DefaultMongoPassword = "<mongo-password>";
        private const string DefaultMongoDatabase = "ninotification";
        /// <summary>
        /// Collection names used by GetCollection; the address group name is also the one
        /// TestConnection checks against.
        /// </summary>
        private const string AddressGroupCollectionName = "address_group";
        private const string MessageTemplateCollectionName = "message_template";
        private const string NotificationStrategyCollectionName = "notification_strategy";
        /// <summary>
        /// Assigned only in the constructor, and only after the connection test succeeds, so every
        /// public method can use them without a null check.
        /// </summary>
        private IMongoCollection<AddressGroupRecord> _addressGroupCollection;
        private IMongoCollection<MessageTemplateRecord> _messageTemplateCollection;
        private IMongoCollection<NotificationStrategyRecord> _notificationStrategyCollection;
        private readonly IMongoClient _client;
        private readonly IMongoDatabase _database;
        private readonly ITraceLogger _traceLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoNotificationDataStore"/> class.
        /// </summary>
        /// <param name="configuration">The MongoDB database configuration</param>
        /// <param name="traceLogger">The trace logger</param>
        /// <exception cref="System.ArgumentNullException">Missing required parameter: traceLogger</exception>
        public MongoNotificationDataStore(
            Dictionary<string, string> configuration,
            ITraceLogger traceLogger)
        {
            // The logger is checked first because every later failure path in the constructor, and
            // every catch block in the class, writes through it.
            _traceLogger = traceLogger ?? throw new ArgumentNullException(nameof(traceLogger));

            // The dictionary serializer is registered for the whole process. A second instance
            // finds it already registered and leaves it as it is.
            BsonSerializer.TryRegisterSerializer(
                typeof(Dictionary<string, string>),
                new KeyEncodingDictionarySerializer<string>());

            // Builds the connection string and database name from the configuration dictionary
            // plus the constants above; the result decides whether construction can go on.
            var settings = new MongoConnectionSettings(
                configuration,
                DefaultMongoUser,
                DefaultMongoPassword,
                DefaultMongoDatabase,
                _traceLogger);

            // A null or empty connection string stops construction here, before any MongoClient is
            // created, with NotificationInvalidConfiguration as the error code.
            if (string.IsNullOrEmpty(settings.ConnectionString))
            {
                _traceLogger.Error("Invalid database configuration. Please check Notification.json in Config directory");
                throw new SkylineException(new Error(NotificationErrorCodes.NotificationInvalidConfiguration));
            }

            try
            {
                // Creating the client and getting the database handle do not by themselves prove
                // the server is reachable, hence the explicit test that follows.
                _client = new MongoClient(settings.ConnectionString);
                _database = _client.GetDatabase(settings.Database);
                // TestConnection returns null on success and an Error only when the check timed
                // out; a non-null result is logged and thrown as a SkylineException.
                var error = TestConnection();

                if (error != null)
                {
                    _traceLogger.Error($"Error while validating the connection to MongoDB: {error}");
                    throw new SkylineException(error);
                }

                // The three collections are bound only once the test has passed, so a store that
                // was built always has a checked database behind it.
                _addressGroupCollection = _database.GetCollection<AddressGroupRecord>(AddressGroupCollectionName);
                _messageTemplateCollection =
                    _database.GetCollection<MessageTemplateRecord>(MessageTemplateCollectionName);
                _notificationStrategyCollection =
                    _database.GetCollection<NotificationStrategyRecord>(NotificationStrategyCollectionName);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                // Reached for driver errors raised while creating the client, such as a connection
                // string the driver cannot parse, or for a timeout; the message is kept in the
                // thrown error.
                _traceLogger.Error($"Unexpected exception while validating the connection to MongoDB or initializing collections: {ex.Message}");
                throw new SkylineException(new Error(NotificationErrorCodes.NotificationInvalidConfiguration, ex.Message));
            }
        }

        #region AddressGroup

        /// <inheritdoc />
        public ResultTuple<AddressGroupRecord> CreateAddressGroup(AddressGroupRecord addressGroup)
        {
            try
            {
                // The passed object is stored as given and returned unchanged; an insert whose id
                // already exists fails with a write error from the driver and ends in
                // NotificationDatabaseError.
                _addressGroupCollection.InsertOne(addressGroup);
                return new ResultTuple<AddressGroupRecord>(addressGroup);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to insert an address group into the database: {ex}");
                return new ResultTuple<AddressGroupRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<AddressGroupRecord> GetAddressGroup(string id)
        {
            try
            {
                // FirstOrDefault yields null when no document has this id, which the next check
                // turns into a not-found error carrying the id.
                var addressGroup = _addressGroupCollection.Find(t => t.Id == id).FirstOrDefault();

                if (addressGroup == null)
                {
                    return new ResultTuple<AddressGroupRecord>(new Error(NotificationErrorCodes.NotificationAddressGroupNotFound, id));
                }

                return new ResultTuple<AddressGroupRecord>(addressGroup);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get an address group from the database: {ex}");
                return new ResultTuple<AddressGroupRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<AddressGroupRecord> UpdateAddressGroup(string id, Updates updates, string displayName, IReadOnlyDictionary<string, string> properties, Dictionary<string, List<string>> fields)
        {
            try
            {
                // Each flag set in updates adds one Set definition, and only those fields are
                // written. For example, DisplayName together with Fields gives two Sets combined
                // into one update, and the stored Properties stay as they were.
                var mongoUpdates = new List<UpdateDefinition<AddressGroupRecord>>();
                if ((updates & Updates.DisplayName) == Updates.DisplayName)
                {
                    mongoUpdates.Add(Builders<AddressGroupRecord>.Update.Set(t => t.DisplayName, displayName));
                }

                if ((updates & Updates.Properties) == Updates.Properties)
                {
                    mongoUpdates.Add(Builders<AddressGroupRecord>.Update.Set(t => t.Properties, properties));
                }

                if ((updates & Updates.Fields) == Updates.Fields)
                {
                    mongoUpdates.Add(Builders<AddressGroupRecord>.Update.Set(t => t.Fields, fields));
                }

                // With no recognised flag set, no write is sent and the method only re-reads the
                // record.
                if (mongoUpdates.Any())
                {
                    _addressGroupCollection.UpdateOne(
                        t => t.Id == id,
                        Builders<AddressGroupRecord>.Update.Combine(mongoUpdates));
                }

                // The record is read again after the update so the caller gets the stored state.
                // When no document has this id, UpdateOne matches nothing and this returns a
                // ResultTuple holding null rather than a not-found error.
                return new ResultTuple<AddressGroupRecord>(
                    _addressGroupCollection.Find(t => t.Id == id).FirstOrDefault());
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to modify an address group: {ex}");
                return new ResultTuple<AddressGroupRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteAddressGroups(IEnumerable<string> ids)
        {
            try
            {
                // Ids asked for but not found in the collection. For ids {a, b, c} where only a
                // and c exist, this gives {b}. Because Except yields distinct values, a repeated
                // id appears at most once in either list.
                var failedToDelete = ids.Except(_addressGroupCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();
                // Strategies are cleaned before the groups are removed, because the cleanup reads
                // each group's ReferencingNotificationStrategies, which would be gone after the
                // delete.
                var error = RemoveAddressGroupsFromReferencingStrategies(ids.Except(failedToDelete));

                // A cleanup failure returns before DeleteMany, so no address group is deleted in
                // that case.
                if (error != null)
                {
                    return new ResultTuple<DeleteNotificationConfigurationResult>(error);
                }

                _addressGroupCollection.DeleteMany(t => ids.Contains(t.Id));

                // In the {a, b, c} example the result reports a and c as deleted and b as failed.
                return new ResultTuple<DeleteNotificationConfigurationResult>(new DeleteNotificationConfigurationResult(ids.Except(failedToDelete).ToList(), failedToDelete));
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete address groups from the database: {ex}");
                return new ResultTuple<DeleteNotificationConfigurationResult>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<IEnumerable<AddressGroupRecord>> GetAddressGroups(IEnumerable<string> ids)
        {
            try
            {
                // A null or empty id list selects every address group; otherwise only documents
                // whose id is in the list are returned, and unknown ids are simply absent from the
                // result.
                var filter = ids == null || !ids.Any() ? Builders<AddressGroupRecord>.Filter.Empty : Builders<AddressGroupRecord>.Filter.Where(t => ids.Contains(t.Id));
                return new ResultTuple<IEnumerable<AddressGroupRecord>>(_addressGroupCollection.Find(filter).ToList());
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list address groups in the database {ex}");
                return new ResultTuple<IEnumerable<AddressGroupRecord>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        #endregion
        #region MessageTemplate

        /// <inheritdoc />
        public ResultTuple<MessageTemplateRecord> CreateMessageTemplate(MessageTemplateRecord messageTemplate)
        {
            try
            {
                // As with address groups, the passed object is stored and returned as is, and a
                // duplicate id ends in NotificationDatabaseError.
                _messageTemplateCollection.InsertOne(messageTemplate);
                return new ResultTuple<MessageTemplateRecord>(messageTemplate);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to insert a message template into the database: {ex}");
                return new ResultTuple<MessageTemplateRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<MessageTemplateRecord> GetMessageTemplate(string id)
        {
            try
            {
                // A missing id gives null here and becomes NotificationMessageTemplateNotFound
                // with the id.
                var messageTemplate = _messageTemplateCollection.Find(t => t.Id == id).FirstOrDefault();

                if (messageTemplate == null)
                {
                    return new ResultTuple<MessageTemplateRecord>(new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound, id));
                }

                return new ResultTuple<MessageTemplateRecord>(messageTemplate);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get a message template from the database: {ex}");
                return new ResultTuple<MessageTemplateRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<MessageTemplateRecord> UpdateMessageTemplate(string id, Updates updates, string displayName, IReadOnlyDictionary<string, string> properties, IReadOnlyDictionary<string, string> fields)
        {
            try
            {
                // Same flag-to-Set mapping as UpdateAddressGroup; the Description flag has no
                // effect on templates.
                var mongoUpdates = new List<UpdateDefinition<MessageTemplateRecord>>();
                if ((updates & Updates.DisplayName) == Updates.DisplayName)
                {
                    mongoUpdates.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.DisplayName, displayName));
                }

                if ((updates & Updates.Properties) == Updates.Properties)
                {
                    mongoUpdates.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.Properties, properties));
                }

                if ((updates & Updates.Fields) == Updates.Fields)
                {
                    mongoUpdates.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.Fields, fields));
                }

                MessageTemplateRecord messageTemplate = null;
                if (mongoUpdates.Any())
                {
                    // FindOneAndUpdate applies the update and, because of ReturnDocument.After,
                    // returns the document as it is after the change in a single round trip, or
                    // null when no document has this id.
                    messageTemplate = _messageTemplateCollection.FindOneAndUpdate(
                        Builders<MessageTemplateRecord>.Filter.Eq(t => t.Id, id),
                        Builders<MessageTemplateRecord>.Update.Combine(mongoUpdates),
                        new FindOneAndUpdateOptions<MessageTemplateRecord> { ReturnDocument = ReturnDocument.After });
                }

                // The extra read is needed when no flag was set and nothing was updated. If the id
                // does not exist both steps give null, and the ResultTuple holds null.
                messageTemplate = messageTemplate ?? _messageTemplateCollection.Find(t => t.Id == id).FirstOrDefault();

                return new ResultTuple<MessageTemplateRecord>(messageTemplate);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to modify an address group: {ex}");
                return new ResultTuple<MessageTemplateRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteMessageTemplates(IEnumerable<string> ids)
        {
            try
            {
                // Same split as DeleteAddressGroups: ids with no stored template go into
                // failedToDelete and are reported, not treated as errors.
                var failedToDelete = ids.Except(_messageTemplateCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();
                // Only existing templates have back-references to follow, so strategies are
                // cleaned for those alone, before the templates are deleted.
                var error = RemoveMessageTemplatesFromReferencingStrategies(ids.Except(failedToDelete));

                if (error != null)
                {
                    return new ResultTuple<DeleteNotificationConfigurationResult>(error);
                }

                // Runs only after the strategies referring to these templates have had their
                // configurations removed.
                _messageTemplateCollection.DeleteMany(t => ids.Contains(t.Id));

                return new ResultTuple<DeleteNotificationConfigurationResult>(new DeleteNotificationConfigurationResult(ids.Except(failedToDelete).ToList(), failedToDelete));
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete message templates from the database: {ex}");
                return new ResultTuple<DeleteNotificationConfigurationResult>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<IEnumerable<MessageTemplateRecord>> GetMessageTemplates(IEnumerable<string> ids)
        {
            try
            {
                // A null or empty list returns all templates; otherwise only the listed ids that
                // exist.
                var filter = ids == null || !ids.Any() ? Builders<MessageTemplateRecord>.Filter.Empty : Builders<MessageTemplateRecord>.Filter.Where(t => ids.Contains(t.Id));
                return new ResultTuple<IEnumerable<MessageTemplateRecord>>(_messageTemplateCollection.Find(filter).ToList());
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list message templates in the database {ex}");
                return new ResultTuple<IEnumerable<MessageTemplateRecord>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        #endregion
        #region NotificationStrategy

        /// <inheritdoc />
        public ResultTuple<NotificationStrategyRecord> CreateNotificationStrategy(NotificationStrategyRecord notificationStrategy)
        {
            try
            {
                // The strategy is stored first, then its id is added to the groups and templates
                // its configurations point at. If that second step fails, the error is returned
                // while the inserted strategy remains stored.
                _notificationStrategyCollection.InsertOne(notificationStrategy);
                var error = AddStrategyReferences(notificationStrategy);
                return error != null ? new ResultTuple<NotificationStrategyRecord>(error) : new ResultTuple<NotificationStrategyRecord>(notificationStrategy);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete a message template from the database: {ex}");
                return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<NotificationStrategyRecord> GetNotificationStrategy(string id, bool expandNotificationConfigurations)
        {
            try
            {
                // Lookup by id; a miss becomes NotificationNotificationStrategyNotFound with the
                // id.
                var notificationStrategy = _notificationStrategyCollection.Find(t => t.Id == id).FirstOrDefault();

                if (notificationStrategy == null)
                {
                    return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
                }

                // Expansion attaches the full group and template records to each configuration in
                // memory only; nothing is written back. Each configuration costs two further
                // lookups.
                if (expandNotificationConfigurations)
                {
                    foreach (var notificationConfigurationRecord in notificationStrategy.NotificationConfigurations)
                    {
                        // IsExpanded is set before the lookups, so when a lookup fails the
                        // configuration is already marked even though its records were not
                        // attached; the error is what gets returned.
                        notificationConfigurationRecord.IsExpanded = true;
                        var addressGroupResult = GetAddressGroup(notificationConfigurationRecord.AddressGroupId);
                        if (addressGroupResult.HasError)
                        {
                            // The first missing or failing group lookup ends the whole call with
                            // that lookup's error, for example NotificationAddressGroupNotFound.
                            return new ResultTuple<NotificationStrategyRecord>(addressGroupResult.Error);
                        }

                        notificationConfigurationRecord.AddressGroupRecord = addressGroupResult.Result;
                        var messageTemplateResult = GetMessageTemplate(notificationConfigurationRecord.MessageTemplateId);
                        if (messageTemplateResult.HasError)
                        {
                            // Likewise the first failed template lookup aborts the call with its
                            // error.
                            return new ResultTuple<NotificationStrategyRecord>(messageTemplateResult.Error);
                        }

                        notificationConfigurationRecord.MessageTemplateRecord = messageTemplateResult.Result;
                    }
                }

                return new ResultTuple<NotificationStrategyRecord>(notificationStrategy);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get a notification strategy from the database: {ex}");
                return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<NotificationStrategyRecord> UpdateNotificationStrategy(string id, Updates updates, string displayName, string description, IReadOnlyDictionary<string, string> properties, IEnumerable<NotificationConfiguration> notificationConfigurations)
        {
            // Unlike the other update methods, this part sits outside the try block; the
            // configuration replacement below has its own exception handling.
            var mongoUpdates = new List<UpdateDefinition<NotificationStrategyRecord>>();
            NotificationStrategyRecord notificationStrategyRecord = null;
            if ((updates & Updates.DisplayName) == Updates.DisplayName)
            {
                mongoUpdates.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.DisplayName, displayName));
            }

            if ((updates & Updates.Description) == Updates.Description)
            {
                mongoUpdates.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.Description, description));
            }

            if ((updates & Updates.Properties) == Updates.Properties)
            {
                mongoUpdates.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.Properties, properties));
            }

            // Configurations are replaced first, and that replacement is written at once. If it
            // fails, the error is returned and the other requested fields are not applied.
            if ((updates & Updates.NotificationConfigurations) == Updates.NotificationConfigurations)
            {
                var replaceNotificationConfigurationsResult = ReplaceNotificationConfigurations(id, notificationConfigurations);
                if (replaceNotificationConfigurationsResult.HasError)
                {
                    return new ResultTuple<NotificationStrategyRecord>(replaceNotificationConfigurationsResult.Error);
                }

                // Kept so the replaced record can be returned when no other field was requested.
                notificationStrategyRecord = replaceNotificationConfigurationsResult.Result;
            }

            try
            {
                if (mongoUpdates.Any())
                {
                    // When other fields were requested, the document read back after this update
                    // replaces the earlier result and so reflects both the new configurations and
                    // the new fields.
                    notificationStrategyRecord = _notificationStrategyCollection.FindOneAndUpdate(
                        Builders<NotificationStrategyRecord>.Filter.Eq(t => t.Id, id),
                        Builders<NotificationStrategyRecord>.Update.Combine(mongoUpdates),
                        new FindOneAndUpdateOptions<NotificationStrategyRecord> { ReturnDocument = ReturnDocument.After });
                }

                // Covers the case where no flag was set; a missing id leaves the result null here
                // when no configuration replacement was requested.
                notificationStrategyRecord = notificationStrategyRecord ?? _notificationStrategyCollection.Find(t => t.Id == id).FirstOrDefault();
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to update a notification strategy in the database: {ex}");
                return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }

            return new ResultTuple<NotificationStrategyRecord>(notificationStrategyRecord);
        }

        /// <inheritdoc />
        public ResultTuple<DeleteNotificationConfigurationResult> DeleteNotificationStrategies(IReadOnlyCollection<string> ids)
        {
            try
            {
                // Ids with no stored strategy are reported as failed, as in the other delete
                // methods.
                var failedToDelete = ids.Except(_notificationStrategyCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();
                // All requested ids are pulled from every group and template, including ids with
                // no stored strategy, which simply match nothing in the arrays.
                var error = RemoveStrategyReferences(ids);

                if (error != null)
                {
                    return new ResultTuple<DeleteNotificationConfigurationResult>(error);
                }

                // Deleted only after the back-references were removed, so groups and templates do
                // not keep ids of deleted strategies.
                _notificationStrategyCollection.DeleteMany(t => ids.Contains(t.Id));

                return new ResultTuple<DeleteNotificationConfigurationResult>(new DeleteNotificationConfigurationResult(ids.Except(failedToDelete).ToList(), failedToDelete));
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete notification strategies from the database: {ex}");
                return new ResultTuple<DeleteNotificationConfigurationResult>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <inheritdoc />
        public ResultTuple<IEnumerable<NotificationStrategyRecord>> GetNotificationStrategies(IEnumerable<string> ids, bool expandNotificationConfigurations)
        {
            try
            {
                // A null or empty list returns all strategies; otherwise only the listed ids that
                // exist.
                var filter = ids == null || !ids.Any() ? Builders<NotificationStrategyRecord>.Filter.Empty : Builders<NotificationStrategyRecord>.Filter.Where(t => ids.Contains(t.Id));
                var notificationStrategies = _notificationStrategyCollection.Find(filter).ToList();
                if (!expandNotificationConfigurations)
                {
                    return new ResultTuple<IEnumerable<NotificationStrategyRecord>>(notificationStrategies);
                }

                // With expansion requested, a single missing group or template on any strategy
                // turns the whole list result into that error.
                var expandResult = ExpandNotificationStrategies(notificationStrategies);
                return expandResult.HasError ? new ResultTuple<IEnumerable<NotificationStrategyRecord>>(expandResult.Error) : new ResultTuple<IEnumerable<NotificationStrategyRecord>>(expandResult.Result);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list notification strategies in the database {ex}");
                return new ResultTuple<IEnumerable<NotificationStrategyRecord>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        #endregion

        /// <summary>
        /// Fills every configuration of every strategy in place and returns the same list object.
        /// Here IsExpanded is set only after both records were attached, so a configuration that
        /// failed is never marked.
        /// </summary>
        private ResultTuple<List<NotificationStrategyRecord>> ExpandNotificationStrategies(List<NotificationStrategyRecord> notificationStrategies)
        {
            try
            {
                foreach (var notificationStrategy in notificationStrategies)
                {
                    foreach (var notificationConfiguration in notificationStrategy.NotificationConfigurations)
                    {
                        // GetAddressGroup already turns database exceptions into errors, so a
                        // failure reaches this loop as HasError and ends the expansion with that
                        // error.
                        var addressGroupResult = GetAddressGroup(notificationConfiguration.AddressGroupId);
                        if (addressGroupResult.HasError)
                        {
                            return new ResultTuple<List<NotificationStrategyRecord>>(addressGroupResult.Error);
                        }

                        notificationConfiguration.AddressGroupRecord = addressGroupResult.Result;
                        var messageTemplateResult = GetMessageTemplate(notificationConfiguration.MessageTemplateId);
                        if (messageTemplateResult.HasError)
                        {
                            return new ResultTuple<List<NotificationStrategyRecord>>(messageTemplateResult.Error);
                        }

                        notificationConfiguration.MessageTemplateRecord = messageTemplateResult.Result;
                        notificationConfiguration.IsExpanded = true;
                    }
                }

                return new ResultTuple<List<NotificationStrategyRecord>>(notificationStrategies);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to expand notification strategies {ex}");
                return new ResultTuple<List<NotificationStrategyRecord>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Adds the strategy's id to ReferencingNotificationStrategies of every address group and
        /// message template named in its configurations. Returns null on success and an Error on a
        /// database failure.
        /// </summary>
        private Error AddStrategyReferences(NotificationStrategyRecord notificationStrategy)
        {
            try
            {
                // The ids are sent as a list of values to match, so each matching document is
                // updated once. With configurations pointing at groups g1, g1 and g2, g1 and g2
                // each receive the strategy id one time.
                var addressGroupIds = notificationStrategy.NotificationConfigurations.Select(t => t.AddressGroupId);
                var addressGroupUpdateFilter =
                    Builders<AddressGroupRecord>.Filter.Where(t => addressGroupIds.Contains(t.Id));
                // Push appends without checking for an existing entry, so calling this twice for
                // the same strategy would store its id twice; ReplaceNotificationConfigurations
                // removes the old entries first for that reason.
                var addressGroupUpdate = Builders<AddressGroupRecord>.Update.Push(
                    t => t.ReferencingNotificationStrategies, notificationStrategy.Id);
                _addressGroupCollection.UpdateMany(addressGroupUpdateFilter, addressGroupUpdate);

                var messageTemplateIds = notificationStrategy.NotificationConfigurations
                    .Select(t => t.MessageTemplateId);
                // Ids that name no stored template match nothing and are skipped without error.
                var messageTemplateUpdateFilter =
                    Builders<MessageTemplateRecord>.Filter.Where(t => messageTemplateIds.Contains(t.Id));
                var messageTemplateUpdate = Builders<MessageTemplateRecord>.Update.Push(
                    t => t.ReferencingNotificationStrategies, notificationStrategy.Id);
                _messageTemplateCollection.UpdateMany(messageTemplateUpdateFilter, messageTemplateUpdate);

                return null;
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to add strategy references {ex}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Pulls the given strategy ids out of ReferencingNotificationStrategies in every address
        /// group and every message template. Returns null on success and an Error on a database
        /// failure.
        /// </summary>
        private Error RemoveStrategyReferences(IReadOnlyCollection<string> notificationStrategyIds)
        {
            try
            {
                // An empty filter applies the pull to every group, whether or not it holds one of
                // the ids; PullAll removes every occurrence of each listed id.
                var addressGroupUpdateFilter = Builders<AddressGroupRecord>.Filter.Empty;
                var addressGroupUpdate = Builders<AddressGroupRecord>.Update.PullAll(
                    t => t.ReferencingNotificationStrategies, notificationStrategyIds);
                _addressGroupCollection.UpdateMany(addressGroupUpdateFilter, addressGroupUpdate);

                // The same removal is applied across all message templates.
                var messageTemplateUpdateFilter = Builders<MessageTemplateRecord>.Filter.Empty;
                var messageTemplateUpdate = Builders<MessageTemplateRecord>.Update.PullAll(
                    t => t.ReferencingNotificationStrategies, notificationStrategyIds);
                _messageTemplateCollection.UpdateMany(messageTemplateUpdateFilter, messageTemplateUpdate);

                return null;
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to remove strategy references {ex}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Swaps a strategy's configuration list while keeping the back-references consistent: old
        /// references are pulled, the new list is written, and references are pushed again from the
        /// stored result.
        /// </summary>
        private ResultTuple<NotificationStrategyRecord> ReplaceNotificationConfigurations(string id, IEnumerable<NotificationConfiguration> notificationConfigurations)
        {
            try
            {
                // The strategy's id is removed everywhere first, so groups and templates it no
                // longer uses lose the reference and ones it keeps do not end up with a second
                // copy after the push.
                var error = RemoveStrategyReferences(new List<string>() { id });
                if (error != null)
                {
                    return new ResultTuple<NotificationStrategyRecord>(error);
                }
                // Each incoming NotificationConfiguration is converted to a
                // NotificationConfigurationRecord, and the whole list is replaced;
                // ReturnDocument.After returns the stored document with the new list.
                var update = _notificationStrategyCollection.FindOneAndUpdate(
                    Builders<NotificationStrategyRecord>.Filter.Eq(t => t.Id, id),
                    Builders<NotificationStrategyRecord>.Update.Set(t => t.NotificationConfigurations,
                        notificationConfigurations.Select(
                            config => new NotificationConfigurationRecord(config)).ToList()),
                    new FindOneAndUpdateOptions<NotificationStrategyRecord> { ReturnDocument = ReturnDocument.After });
                // A null result means no strategy has this id. The reference removal above has
                // already run by then, which has nothing to change for a strategy that does not
                // exist.
                if (update == null)
                {
                    return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
                }

                // References are rebuilt from the document as stored, not from the input, so they
                // match exactly what was written.
                var addReferencesResult = AddStrategyReferences(update);
                return addReferencesResult == null ? new ResultTuple<NotificationStrategyRecord>(update) : new ResultTuple<NotificationStrategyRecord>(addReferencesResult);
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to replace a strategy's configurations {ex}");
                return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// For each address group being deleted, follows its ReferencingNotificationStrategies and
        /// removes every configuration that uses the group from those strategies. Returns null on
        /// success and an Error on a database failure.
        /// </summary>
        private Error RemoveAddressGroupsFromReferencingStrategies(IEnumerable<string> addressGroupIds)
        {
            try
            {
                foreach (var addressGroupId in addressGroupIds)
                {
                    var addressGroup =
                        _addressGroupCollection.Find(t => t.Id == addressGroupId).FirstOrDefault();
                    // Ids without a stored group are skipped; the callers already pass only ids
                    // that existed.
                    if (addressGroup != null)
                    {
                        foreach (var referencingStrategy in addressGroup.ReferencingNotificationStrategies)
                        {
                            var strategy =
                                _notificationStrategyCollection
                                    .Find(t => t.Id == referencingStrategy).FirstOrDefault();

                            // A back-reference to a strategy that no longer exists is skipped.
                            if (strategy != null)
                            {
                                // All configurations using this group are dropped, even if the
                                // strategy used it several times; configurations using other
                                // groups stay.
                                strategy.NotificationConfigurations.RemoveAll(
                                    notificationConfiguration =>
                                        notificationConfiguration.AddressGroupId == addressGroupId);
                                // The whole modified strategy document is written back in place of
                                // the stored one.
                                _notificationStrategyCollection.ReplaceOne(t => t.Id == strategy.Id, strategy);
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error(
                    $"Error while trying to remove address groups from referencing strategies {ex}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Same walk as RemoveAddressGroupsFromReferencingStrategies, but for message templates and
        /// matching on MessageTemplateId.
        /// </summary>
        private Error RemoveMessageTemplatesFromReferencingStrategies(IEnumerable<string> messageTemplateIds)
        {
            try
            {
                foreach (var messageTemplateId in messageTemplateIds)
                {
                    var messageTemplate = _messageTemplateCollection.Find(t => t.Id == messageTemplateId)
                        .FirstOrDefault();
                    // Missing templates are skipped; only existing templates have back-references
                    // to follow.
                    if (messageTemplate != null)
                    {
                        foreach (var referencingStrategy in messageTemplate.ReferencingNotificationStrategies)
                        {
                            var strategy =
                                _notificationStrategyCollection.Find(t => t.Id == referencingStrategy)
                                    .FirstOrDefault();

                            // Strategies that no longer exist are skipped.
                            if (strategy != null)
                            {
                                strategy.NotificationConfigurations.RemoveAll(
                                    notificationConfiguration =>
                                        notificationConfiguration.MessageTemplateId == messageTemplateId);
                                // Writes back the strategy with every configuration using this
                                // template removed.
                                _notificationStrategyCollection.ReplaceOne(t => t.Id == strategy.Id, strategy);
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex) when (ex is MongoException || ex is TimeoutException)
            {
                _traceLogger.Error(
                    $"Error while trying to remove message templates from referencing strategies {ex}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Checks the database against the address group collection name. Only a timeout becomes an
        /// Error with NotificationInvalidConfiguration; any other exception goes up to the
        /// constructor, and null means the check passed.
        /// </summary>
        private Error TestConnection()
        {
            try
            {
                _database.TestConnection(AddressGroupCollectionName);
            }
            catch (TimeoutException ex)
            {
                _traceLogger.Error(
                    "Unable to authenticate connection to Mongo database. Please check Notification.json in the Config directory: {0}.",
                    ex.Message);
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration);
            }

            return null;
        }
    }
}

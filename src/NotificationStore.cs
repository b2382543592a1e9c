/*
 * Keeps address groups, message templates and notification strategies in three MongoDB
 * collections, and keeps the links between them consistent. TrySetConfiguration must succeed
 * first: it reads the Notification configuration section, connects, checks the connection and only
 * then opens the collections that every other method uses. Strategies point to groups and
 * templates through their notification configurations. Each group and template keeps a back-list
 * of the strategy ids that point to it. Creating, replacing and deleting strategies push or pull
 * those ids, and deleting a group or template first strips the matching configurations from the
 * strategies on its back-list. Database calls catch MongoException and TimeoutException, log them,
 * and hand back an Error or a ResultTuple holding either a result or an error.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.Notification.DataObjects;
using NationalInstruments.Skyline.Notification.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.Notification
{
    /// <summary>
    /// One instance holds the client, database and collection handles once configured, and all
    /// public methods share them. The reference bookkeeping between documents is done with separate
    /// writes, one collection at a time, with no transaction around them.
    /// </summary>
    public class NotificationStore : INotificationStore
    {
        /// <summary>
        /// Created in TrySetConfiguration from the connection string built there; null until then.
        /// </summary>
        private MongoClient _client;

        /// <summary>
        /// Database named by Mongo.Database; TestConnection runs its command against it.
        /// </summary>
        private IMongoDatabase _database;

        /// <summary>
        /// The collection handles stay null until TrySetConfiguration passes its connection test,
        /// so every other method needs a successful configuration first.
        /// </summary>
        private IMongoCollection<AddressGroupRecord> _addressGroupCollection;

        /// <summary>
        /// Message template documents; each keeps the ids of the strategies whose configurations
        /// name it.
        /// </summary>
        private IMongoCollection<MessageTemplateRecord> _messageTemplateCollection;

        /// <summary>
        /// Strategy documents; each holds a list of notification configurations, and each
        /// configuration pairs an address group id with a message template id.
        /// </summary>
        private IMongoCollection<NotificationStrategyRecord> _notificationStrategyCollection;

        private readonly ITraceLogger _traceLogger;

        /// <summary>
        /// Collection names used when TrySetConfiguration opens the collections.
        /// </summary>
        public static readonly string AddressGroupCollectionName = "address_group";

        public static readonly string MessageTemplateCollectionName = "message_template";

        public static readonly string NotificationStrategyCollectionName = "notification_strategy";

        /// <summary>
        /// Key MongoDB uses for a document's primary identifier.
        /// </summary>
        public static readonly string MongoId = "_id";

        /// <summary>
        /// Only stores the logger and registers the serializer; no connection is made until
        /// TrySetConfiguration runs.
        /// </summary>
        public NotificationStore(ITraceLogger traceLogger)
        {
            _traceLogger = traceLogger;
            // Registers a global serializer for Dictionary<string, string>. This affects every
            // serialization of that type in the process, not just this store. A second store
            // finds it already registered and leaves it as it is.
            BsonSerializer.TryRegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer());
        }

        /// <summary>
        /// Builds a connection from the Notification section and replaces the client, database and
        /// collection handles. Returns null on success. Returns an Error when the section or a
        /// required value is missing, or when the connection test fails.
        /// </summary>
        public Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var sectionDict = ConfigurationManagerService.GetSection(sections, "Notification");
            if (sectionDict == null)
            {
                _traceLogger.Error("Notification Configuration missing. Please check Notification.json in Config directory");
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration);
            }
            // GetValue is given a default for each key, so a section that names only some Mongo
            // keys still yields a full set of values.
            var host = ConfigurationManagerService.GetValue(sectionDict, "Mongo.Host", "localhost");
            var port = ConfigurationManagerService.GetValue(sectionDict, "Mongo.Port", "27018");
            // A configured port of "0" is treated as unset and replaced by 27018, so the URL never
            // contains port 0.
            port = port != "0" ? port : "27018";
            var user = ConfigurationManagerService.GetValue(sectionDict, "Mongo.User", "ninotification");
            var password = ConfigurationManagerService.GetValue(sectionDict, "Mongo.Password", "<mongo-password>");
            var database = ConfigurationManagerService.GetValue(sectionDict, "Mongo.Database", "ninotification");

            // Any value that is null or empty after the defaults stops configuration before a
            // client is built, and the existing handles are left alone.
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(database))
            {
                _traceLogger.Error("Invalid database configuration. Please check Notification.json in Config directory");
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration);
            }

            var url = $"mongodb://{user}:{WebUtility.UrlEncode(password)}@{host}:{port}/{database}";

            try
            {
                // The client connects lazily, so a bad host or bad credentials are not seen until
                // TestConnection sends a command.
                _client = new MongoClient(url);
                _database = _client.GetDatabase(database);
                // The collections are opened only after this check passes, so a failed
                // configuration leaves the collection handles as they were.
                var testConnectionError = TestConnection(user);
                if (testConnectionError != null)
                {
                    _traceLogger.Error($"Error while validating the connection to MongoDB: {testConnectionError}");
                    return testConnectionError;
                }
                
                _addressGroupCollection = _database.GetCollection<AddressGroupRecord>(AddressGroupCollectionName);
                _messageTemplateCollection = _database.GetCollection<MessageTemplateRecord>(MessageTemplateCollectionName);
                _notificationStrategyCollection = _database.GetCollection<NotificationStrategyRecord>(NotificationStrategyCollectionName);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                // Authentication and other driver errors thrown by TestConnection's command are
                // caught here, because TestConnection itself only catches TimeoutException.
                _traceLogger.Error("Unexpected exception while validating the connection to MongoDB or initializing collections: " + e.Message);
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Assigns a fresh ObjectId and an empty back-list to the caller's object, inserts it, and
        /// returns that same modified object. Any Id or back-list already on the input is
        /// overwritten. On a database error the object keeps the new Id even though nothing was
        /// stored.
        /// </summary>
        public ResultTuple<AddressGroup> CreateAddressGroup(AddressGroup addressGroup)
        {
            try
            {
                addressGroup.Id = ObjectId.GenerateNewId().ToString();
                // A new group has no referencing strategies. The list is filled only by
                // AddStrategyReferences when strategies are created or their configurations
                // replaced.
                addressGroup.ReferencingNotificationStrategies = new List<string>();
                var record = new AddressGroupRecord(addressGroup);

                _addressGroupCollection.InsertOne(record);
                return new ResultTuple<AddressGroup>(addressGroup);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to insert an address group into the database: {e}");
                return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Returns NotificationEmptyId or NotificationInvalidId for a bad id before touching the
        /// database. Returns NotificationAddressGroupNotFound, carrying the id, when no document
        /// matches.
        /// </summary>
        public ResultTuple<AddressGroup> GetAddressGroup(string id)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<AddressGroup>(validationError);
            }

            try
            {
                var result = _addressGroupCollection.Find(t => t.Id.Equals(id)).FirstOrDefault();
                if (result == null)
                {
                    return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationAddressGroupNotFound, id));
                }
                return new ResultTuple<AddressGroup>(result.ToAddressGroup());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get an address group from the database: {e}");
                return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Applies only the fields whose flags are set in updates; values passed for unflagged
        /// fields are ignored. For example, updates = DisplayName | Fields sets DisplayName and
        /// Fields and leaves Properties unchanged even if properties is non-null. The document is
        /// re-read after the write, and an unknown id yields a result holding null rather than a
        /// not-found error.
        /// </summary>
        public ResultTuple<AddressGroup> UpdateAddressGroup(
            string id,
            Updates updates,
            string displayName,
            Dictionary<string, string> properties,
            Dictionary<string, List<string>> fields)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<AddressGroup>(validationError);
            }
            
            try
            {
                var mods = new List<UpdateDefinition<AddressGroupRecord>>();
                // Each check masks out its own bit, so any combination of flags is handled
                // independently.
                if ((updates & Updates.DisplayName) == Updates.DisplayName)
                {
                    mods.Add(Builders<AddressGroupRecord>.Update.Set(t => t.DisplayName, displayName));
                }
                if ((updates & Updates.Properties) == Updates.Properties)
                {
                    mods.Add(Builders<AddressGroupRecord>.Update.Set(t => t.Properties, properties));
                }
                if ((updates & Updates.Fields) == Updates.Fields)
                {
                    mods.Add(Builders<AddressGroupRecord>.Update.Set(t => t.Fields, fields));
                }

                // With no flags set nothing is written and the method acts as a plain read.
                if (mods.Any())
                {
                    _addressGroupCollection.UpdateOne(t => t.Id.Equals(id), Builders<AddressGroupRecord>.Update.Combine(mods));
                }
                // This read is a separate round trip from the UpdateOne, so it returns whatever
                // the document holds at that moment.
                return new ResultTuple<AddressGroup>(_addressGroupCollection.Find(t => t.Id.Equals(id)).FirstOrDefault()?.ToAddressGroup());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to modify an address group: {e}");
                return new ResultTuple<AddressGroup>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Deletes the given groups after removing their configurations from every strategy on
        /// their back-lists. The out lists are created before validation, so callers always receive
        /// non-null lists, and deleted stays empty whenever an error is returned. Both lists are
        /// built with Except, which drops duplicates: ids [A, A, B] with only A stored give deleted
        /// [A] and notFound [B].
        /// </summary>
        public Error DeleteAddressGroups(List<string> ids, out List<string> deleted, out List<string> notFound)
        {
            deleted = new List<string>();
            notFound = new List<string>();
            
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return validationError;
            }

            try
            {
                // notFound is the requested ids minus those the $in query finds, computed in one
                // round trip with only the ids projected.
                notFound = ids.Except(_addressGroupCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();

                // References must be removed before DeleteMany, because the removal reads each
                // group's back-list from its stored document. Once the group is deleted, the
                // strategies pointing at it can no longer be found this way.
                var referencesError = RemoveAddressGroupsFromReferencingStrategies(ids.Except(notFound));
                if (referencesError != null)
                {
                    return referencesError;
                }
                
                // Ids in notFound match nothing, so passing the full list here deletes only the
                // found ones.
                _addressGroupCollection.DeleteMany(t => ids.Contains(t.Id));
                deleted = ids.Except(notFound).ToList();
                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete address groups from the database: {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// A null or empty list returns every group; otherwise only the matching groups are
        /// returned. Ids that match nothing are left out rather than reported. The order follows
        /// what the server returns, not the order of ids.
        /// </summary>
        public ResultTuple<List<AddressGroup>> GetAddressGroups(List<string> ids)
        {
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return new ResultTuple<List<AddressGroup>>(validationError);
            }

            try
            {
                var filter = ids == null || ids.Count == 0 ?
                    Builders<AddressGroupRecord>.Filter.Empty :
                    Builders<AddressGroupRecord>.Filter.Where(t => ids.Contains(t.Id));

                return new ResultTuple<List<AddressGroup>>(
                    _addressGroupCollection.Find(filter).ToList().Select(t => t.ToAddressGroup()).ToList());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list address groups in the database {e}");
                return new ResultTuple<List<AddressGroup>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Works like CreateAddressGroup: the caller's object gets a new Id and an empty back-list
        /// before the insert, and that same object is returned.
        /// </summary>
        public ResultTuple<MessageTemplate> CreateMessageTemplate(MessageTemplate messageTemplate)
        {
            try
            {
                messageTemplate.Id = ObjectId.GenerateNewId().ToString();
                messageTemplate.ReferencingNotificationStrategies = new List<string>();
                var record = new MessageTemplateRecord(messageTemplate);

                _messageTemplateCollection.InsertOne(record);
                return new ResultTuple<MessageTemplate>(messageTemplate);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to insert a message template into the database: {e}");
                return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Uses the same checks and error order as GetAddressGroup, with
        /// NotificationMessageTemplateNotFound for a missing document.
        /// </summary>
        public ResultTuple<MessageTemplate> GetMessageTemplate(string id)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<MessageTemplate>(validationError);
            }

            try
            {
                var result = _messageTemplateCollection.Find(t => t.Id.Equals(id)).FirstOrDefault();
                if (result == null)
                {
                    return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound, id));
                }
                return new ResultTuple<MessageTemplate>(result.ToMessageTemplate());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get a message template from the database: {e}");
                return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Flag handling matches UpdateAddressGroup, but fields here is a flat string map. The
        /// write uses FindOneAndUpdate with ReturnDocument.After, so the updated document comes
        /// back in the same call.
        /// </summary>
        public ResultTuple<MessageTemplate> UpdateMessageTemplate(
            string id,
            Updates updates,
            string displayName,
            Dictionary<string, string> properties,
            Dictionary<string, string> fields)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<MessageTemplate>(validationError);
            }

            try
            {
                var mods = new List<UpdateDefinition<MessageTemplateRecord>>();
                if ((updates & Updates.DisplayName) == Updates.DisplayName)
                {
                    mods.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.DisplayName, displayName));
                }
                if ((updates & Updates.Properties) == Updates.Properties)
                {
                    mods.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.Properties, properties));
                }
                if ((updates & Updates.Fields) == Updates.Fields)
                {
                    mods.Add(Builders<MessageTemplateRecord>.Update.Set(t => t.Fields, fields));
                }

                MessageTemplateRecord template = null;
                if (mods.Any())
                {
                    template = _messageTemplateCollection.FindOneAndUpdate(
                        Builders<MessageTemplateRecord>.Filter.Eq(t => t.Id, id),
                        Builders<MessageTemplateRecord>.Update.Combine(mods),
                        new FindOneAndUpdateOptions<MessageTemplateRecord> {ReturnDocument = ReturnDocument.After});
                }
                // This fallback read covers two cases: no flags set, or no document matching the
                // id. For an unknown id both return null, so the result holds null rather than a
                // not-found error.
                template = template ?? _messageTemplateCollection.Find(t => t.Id.Equals(id)).FirstOrDefault();

                return new ResultTuple<MessageTemplate>(template?.ToMessageTemplate());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to modify an address group: {e}");
                return new ResultTuple<MessageTemplate>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Follows the same steps as DeleteAddressGroups: find which ids exist, strip
        /// configurations naming those templates from their referencing strategies, then delete.
        /// </summary>
        public Error DeleteMessageTemplates(List<string> ids, out List<string> deleted, out List<string> notFound)
        {
            deleted = new List<string>();
            notFound = new List<string>();
            
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return validationError;
            }

            try
            {
                notFound = ids.Except(_messageTemplateCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();

                // Only the ids that were found are passed on, and each is re-read there to get its
                // back-list.
                var referencesError = RemoveMessageTemplatesFromReferencingStrategies(ids.Except(notFound));
                if (referencesError != null)
                {
                    return referencesError;
                }
                
                _messageTemplateCollection.DeleteMany(t => ids.Contains(t.Id));
                deleted = ids.Except(notFound).ToList();
                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete message templates from the database: {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// A null or empty list returns every template; unmatched ids are simply left out.
        /// </summary>
        public ResultTuple<List<MessageTemplate>> GetMessageTemplates(List<string> ids)
        {
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return new ResultTuple<List<MessageTemplate>>(validationError);
            }

            try
            {
                var filter = ids == null || ids.Count == 0 ?
                    Builders<MessageTemplateRecord>.Filter.Empty :
                    Builders<MessageTemplateRecord>.Filter.Where(t => ids.Contains(t.Id));

                return new ResultTuple<List<MessageTemplate>>(
                    _messageTemplateCollection.Find(filter).ToList().Select(t => t.ToMessageTemplate()).ToList());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list message templates in the database {e}");
                return new ResultTuple<List<MessageTemplate>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Validates every configuration, then inserts the strategy under a new Id and records that
        /// Id on each group and template the configurations name. The insert comes first so that
        /// the Id written into back-lists belongs to a stored strategy. An error from the reference
        /// step is returned even though the strategy document is already stored.
        /// </summary>
        public ResultTuple<NotificationStrategy> CreateNotificationStrategy(NotificationStrategy notificationStrategy)
        {
            var ncError = ValidateNotificationConfigs(notificationStrategy.NotificationConfigurations);
            if (ncError != null)
            {
                return new ResultTuple<NotificationStrategy>(ncError);
            }

            try
            {
                // The caller's object receives the Id, which AddStrategyReferences then pushes
                // into the back-lists.
                notificationStrategy.Id = ObjectId.GenerateNewId().ToString();
                var record = new NotificationStrategyRecord(notificationStrategy);

                _notificationStrategyCollection.InsertOne(record);
                var error = AddStrategyReferences(notificationStrategy);
                return error != null ?
                    new ResultTuple<NotificationStrategy>(error) :
                    new ResultTuple<NotificationStrategy>(notificationStrategy);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete a message template from the database: {e}");
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// When expandNotificationConfigurations is set, each configuration gets copies of its
        /// address group and message template embedded and IsExpanded set. Each is loaded one at a
        /// time. The first missing or invalid referenced id aborts the call with that lookup's
        /// error, such as NotificationAddressGroupNotFound. Expansion changes only the in-memory
        /// record, never the stored document.
        /// </summary>
        public ResultTuple<NotificationStrategy> GetNotificationStrategy(string id, bool expandNotificationConfigurations)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<NotificationStrategy>(validationError);
            }

            try
            {
                var result = _notificationStrategyCollection.Find(t => t.Id.Equals(id)).FirstOrDefault();
                if (result == null)
                {
                    return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
                }

                if (expandNotificationConfigurations)
                {
                    foreach (var notificationConfig in result.NotificationConfigurations)
                    {
                        notificationConfig.IsExpanded = true;
                        // Going through the public getter means the id is validated and a missing
                        // document becomes a not-found error rather than a null record.
                        var agResult = GetAddressGroup(notificationConfig.AddressGroupId);
                        if (agResult.HasError)
                        {
                            return new ResultTuple<NotificationStrategy>(agResult.Error);
                        }
                        notificationConfig.AddressGroupRecord = new AddressGroupRecord(agResult.Result);

                        var mtResult = GetMessageTemplate(notificationConfig.MessageTemplateId);
                        if (mtResult.HasError)
                        {
                            return new ResultTuple<NotificationStrategy>(mtResult.Error);
                        }
                        notificationConfig.MessageTemplateRecord = new MessageTemplateRecord(mtResult.Result);
                    }
                }

                return new ResultTuple<NotificationStrategy>(result.ToNotificationStrategy());
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to get a notification strategy from the database: {e}");
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Confirms the strategy exists, replaces its configurations if flagged, then applies the
        /// remaining flagged fields in one FindOneAndUpdate. Replacing the configurations and
        /// updating the fields are separate writes, so if the field update fails after a
        /// replacement, the new configurations stay in place.
        /// </summary>
        public ResultTuple<NotificationStrategy> UpdateNotificationStrategy(
            string id,
            Updates updates,
            string displayName,
            string description,
            Dictionary<string, string> properties,
            List<NotificationConfiguration> notificationConfigurations)
        {
            var validationError = ValidateId(id);
            if (validationError != null)
            {
                return new ResultTuple<NotificationStrategy>(validationError);
            }

            // A null list becomes empty, so flagging NotificationConfigurations with null clears
            // every configuration and pulls the strategy from all back-lists.
            notificationConfigurations = notificationConfigurations ?? new List<NotificationConfiguration>();
            // Reuses the list query with a single id and no expansion; an invalid id has already
            // been rejected above.
            var getStrategyResult = GetNotificationStrategies(new List<string> {id}, false);
            if (getStrategyResult.HasError)
            {
                return new ResultTuple<NotificationStrategy>(getStrategyResult.Error);
            }

            // The existence check happens here because FindOneAndUpdate on an unknown id would
            // return null.
            if (getStrategyResult.Result.FirstOrDefault() == null)
            {
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
            }

            var mods = new List<UpdateDefinition<NotificationStrategyRecord>>();
            // Holds the latest copy of the document: first from the configuration replacement,
            // then from the field update when there is one.
            NotificationStrategyRecord strategy = null;
            if ((updates & Updates.DisplayName) == Updates.DisplayName)
            {
                mods.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.DisplayName, displayName));
            }
            if ((updates & Updates.Description) == Updates.Description)
            {
                mods.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.Description, description));
            }
            if ((updates & Updates.Properties) == Updates.Properties)
            {
                mods.Add(Builders<NotificationStrategyRecord>.Update.Set(t => t.Properties, properties));
            }
            if ((updates & Updates.NotificationConfigurations) == Updates.NotificationConfigurations)
            {
                // Configurations are checked and replaced before the other fields are updated. If
                // this fails, no field update is applied.
                var ncError = ValidateNotificationConfigs(notificationConfigurations);
                if (ncError != null)
                {
                    return new ResultTuple<NotificationStrategy>(ncError);
                }

                // ReplaceNotificationConfigurations pulls the old back-list entries before writing
                // the new list, then pushes the new ones.
                var replaceResult = ReplaceNotificationConfigurations(id, notificationConfigurations);
                if (replaceResult.HasError)
                {
                    return new ResultTuple<NotificationStrategy>(replaceResult.Error);
                }
                strategy = replaceResult.Result;
            }

            try
            {
                if (mods.Any())
                {
                    strategy = _notificationStrategyCollection.FindOneAndUpdate(
                        Builders<NotificationStrategyRecord>.Filter.Eq(t => t.Id, id),
                        Builders<NotificationStrategyRecord>.Update.Combine(mods),
                        new FindOneAndUpdateOptions<NotificationStrategyRecord> { ReturnDocument = ReturnDocument.After });
                }
                // When neither step produced a document, for example when updates is empty, the
                // current document is read so the result still reflects what is stored.
                strategy = strategy ?? _notificationStrategyCollection.Find(t => t.Id.Equals(id)).FirstOrDefault();
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to update a notification strategy in the database: {e}");
                return new ResultTuple<NotificationStrategy>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }

            // Holds null only when the final read no longer found the document.
            return new ResultTuple<NotificationStrategy>(strategy?.ToNotificationStrategy());
        }

        /// <summary>
        /// Pulls the given ids from every group's and template's back-list, then deletes the
        /// strategies. All requested ids are pulled, whether found or not; unknown ids match
        /// nothing in the arrays, so this changes nothing for them.
        /// </summary>
        public Error DeleteNotificationStrategies(List<string> ids, out List<string> deleted, out List<string> notFound)
        {
            deleted = new List<string>();
            notFound = new List<string>();
            
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return validationError;
            }

            try
            {
                notFound = ids.Except(_notificationStrategyCollection.Find(t => ids.Contains(t.Id)).Project(t => t.Id).ToEnumerable()).ToList();

                // Pulling happens before deleting. If the pull fails, nothing is deleted and its
                // error is returned.
                var referencesError = RemoveStrategyReferences(ids);
                if (referencesError != null)
                {
                    return referencesError;
                }
                
                _notificationStrategyCollection.DeleteMany(t => ids.Contains(t.Id));
                // Except drops duplicates, so deleted lists each found id once.
                deleted = ids.Except(notFound).ToList();
                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to delete notification strategies from the database: {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// A null or empty list selects all strategies. Without expansion the records are mapped
        /// directly. With expansion, ExpandNotificationStrategies fills every configuration, and
        /// any failed lookup replaces the whole list with that error.
        /// </summary>
        public ResultTuple<List<NotificationStrategy>> GetNotificationStrategies(List<string> ids, bool expandNotificationConfigurations)
        {
            var validationError = ValidateIds(ids);
            if (validationError != null)
            {
                return new ResultTuple<List<NotificationStrategy>>(validationError);
            }

            try
            {
                var filter = ids == null || ids.Count == 0 ?
                    Builders<NotificationStrategyRecord>.Filter.Empty :
                    Builders<NotificationStrategyRecord>.Filter.Where(t => ids.Contains(t.Id));

                var result = _notificationStrategyCollection.Find(filter).ToList();
                if (!expandNotificationConfigurations)
                {
                    return new ResultTuple<List<NotificationStrategy>>(
                        result.Select(t => t.ToNotificationStrategy()).ToList()
                        );
                }
                
                var expandResult = ExpandNotificationStrategies(result);
                return expandResult.HasError ? 
                    new ResultTuple<List<NotificationStrategy>>(expandResult.Error) : 
                    new ResultTuple<List<NotificationStrategy>>(
                        expandResult.Result.Select(t => t.ToNotificationStrategy()).ToList()
                    );
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to list notification strategies in the database {e}");
                return new ResultTuple<List<NotificationStrategy>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Pushes the strategy's Id onto the back-list of every address group and message template
        /// named in its configurations, using one UpdateMany per collection. Because the filter is
        /// an $in match, a group named by two configurations receives the Id once. Push does not
        /// check for an existing entry, so calling this twice for the same strategy stores the Id
        /// twice, which is why ReplaceNotificationConfigurations pulls first.
        /// </summary>
        private Error AddStrategyReferences(NotificationStrategy notificationStrategy)
        {
            try
            {
                var addressGroupIds = notificationStrategy.NotificationConfigurations.Select(t => t.AddressGroupId);
                var addrGroupfilter = Builders<AddressGroupRecord>.Filter.Where(t => addressGroupIds.Contains(t.Id));
                var addrGroupUpdate = Builders<AddressGroupRecord>.Update.Push(t => t.ReferencingNotificationStrategies,
                    notificationStrategy.Id);
                // Groups are updated before templates, so if the template update fails, the group
                // pushes already made remain.
                _addressGroupCollection.UpdateMany(addrGroupfilter, addrGroupUpdate);

                var messageTemplateIds = notificationStrategy.NotificationConfigurations.Select(t => t.MessageTemplateId);
                var msgTFilter = Builders<MessageTemplateRecord>.Filter.Where(t => messageTemplateIds.Contains(t.Id));
                var msgTUpdate = Builders<MessageTemplateRecord>.Update.Push(t => t.ReferencingNotificationStrategies,
                    notificationStrategy.Id);
                _messageTemplateCollection.UpdateMany(msgTFilter, msgTUpdate);

                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to add strategy references {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Changes the given records in place and returns the same list. It issues two
        /// single-document reads per configuration, so three strategies with two configurations
        /// each take twelve queries. The first failed lookup returns its error and leaves earlier
        /// records partly expanded.
        /// </summary>
        private ResultTuple<List<NotificationStrategyRecord>> ExpandNotificationStrategies(List<NotificationStrategyRecord> notificationStrategies)
        {
            try
            {
                foreach (var notificationStrategy in notificationStrategies)
                {
                    foreach (var notificationConfig in notificationStrategy.NotificationConfigurations)
                    {
                        var agResult = GetAddressGroup(notificationConfig.AddressGroupId);
                        if (agResult.HasError)
                        {
                            return new ResultTuple<List<NotificationStrategyRecord>>(agResult.Error);
                        }
                        notificationConfig.AddressGroupRecord = new AddressGroupRecord(agResult.Result);

                        var mtResult = GetMessageTemplate(notificationConfig.MessageTemplateId);
                        if (mtResult.HasError)
                        {
                            return new ResultTuple<List<NotificationStrategyRecord>>(mtResult.Error);
                        }
                        notificationConfig.MessageTemplateRecord = new MessageTemplateRecord(mtResult.Result);

                        // IsExpanded is set only after both lookups for this configuration have
                        // succeeded.
                        notificationConfig.IsExpanded = true;
                    }
                }
                return new ResultTuple<List<NotificationStrategyRecord>>(notificationStrategies);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to expand notification strategies {e}");
                return new ResultTuple<List<NotificationStrategyRecord>>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Removes every occurrence of each given strategy id from the back-lists of all groups and
        /// templates. The filter is empty and PullAll removes all copies, so a back-list [S1, S2,
        /// S1] with S1 pulled becomes [S2]. Documents holding none of the ids are left as they are.
        /// </summary>
        private Error RemoveStrategyReferences(IReadOnlyCollection<string> notificationStrategyIds)
        {
            try
            {
                var addressGroupFilter = Builders<AddressGroupRecord>.Filter.Empty;
                var addressGroupUpdate = Builders<AddressGroupRecord>.Update.PullAll(t => t.ReferencingNotificationStrategies,
                    notificationStrategyIds);
                _addressGroupCollection.UpdateMany(addressGroupFilter, addressGroupUpdate);

                var msgTFilter = Builders<MessageTemplateRecord>.Filter.Empty;
                var msgTUpdate = Builders<MessageTemplateRecord>.Update.PullAll(t => t.ReferencingNotificationStrategies,
                    notificationStrategyIds);
                _messageTemplateCollection.UpdateMany(msgTFilter, msgTUpdate);

                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to remove strategy references {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// For each template id, loads the template, then loads every strategy on its back-list,
        /// drops each configuration naming that template, and writes the whole strategy back with
        /// ReplaceOne. Templates or strategies that no longer exist are skipped.
        /// </summary>
        private Error RemoveMessageTemplatesFromReferencingStrategies(IEnumerable<string> messageTemplateIds)
        {
            try
            {
                foreach (var messageTemplateId in messageTemplateIds)
                {
                    var messageTemplateToRemove = _messageTemplateCollection
                        .Find(t => t.Id.Equals(messageTemplateId))
                        .FirstOrDefault();

                    if (messageTemplateToRemove == null)
                    {
                        continue;
                    }

                    foreach (var referencingStrategy in messageTemplateToRemove.ReferencingNotificationStrategies)
                    {
                        var strategy = _notificationStrategyCollection
                            .Find(t => t.Id.Equals(referencingStrategy))
                            .FirstOrDefault();

                        if (strategy == null)
                        {
                            continue;
                        }

                        // RemoveAll drops every configuration with this template, so a strategy
                        // that names it in two configurations loses both.
                        strategy.NotificationConfigurations.RemoveAll(notificationConfiguration =>
                                    notificationConfiguration.MessageTemplateId.Equals(messageTemplateId));
                        // ReplaceOne writes back the whole record read above, so any change made
                        // to the strategy between that read and this write is overwritten.
                        _notificationStrategyCollection.ReplaceOne(t => t.Id.Equals(strategy.Id), strategy);
                    }
                }

                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to remove message templates from referencing strategies {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Walks the same way as RemoveMessageTemplatesFromReferencingStrategies, matching
        /// configurations by AddressGroupId instead.
        /// </summary>
        private Error RemoveAddressGroupsFromReferencingStrategies(IEnumerable<string> addressGroupIds)
        {
            try
            {
                foreach (var addressGroupId in addressGroupIds)
                {
                    var addressGroupToRemove = _addressGroupCollection
                        .Find(t => t.Id.Equals(addressGroupId))
                        .FirstOrDefault();

                    if (addressGroupToRemove == null)
                    {
                        continue;
                    }

                    foreach (var referencingStrategy in addressGroupToRemove.ReferencingNotificationStrategies)
                    {
                        var strategy = _notificationStrategyCollection
                            .Find(t => t.Id.Equals(referencingStrategy))
                            .FirstOrDefault();

                        if (strategy == null)
                        {
                            continue;
                        }

                        // For example, when G1 is removed, a strategy with configurations (G1, T1)
                        // and (G2, T1) keeps only (G2, T1).
                        strategy.NotificationConfigurations.RemoveAll(notificationConfiguration =>
                                    notificationConfiguration.AddressGroupId.Equals(addressGroupId));
                        _notificationStrategyCollection.ReplaceOne(t => t.Id.Equals(strategy.Id), strategy);
                    }
                }

                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to remove address groups from referencing strategies {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Swaps a strategy's configuration list and rebuilds its back-list entries in three steps:
        /// pull its id everywhere, set the new list, then push its id to the groups and templates
        /// the new list names. For example, replacing configurations that name G1 and T1 with ones
        /// that name G2 and T1 removes the id from G1, adds it to G2, and pulls then pushes it back
        /// on T1.
        /// </summary>
        private ResultTuple<NotificationStrategyRecord> ReplaceNotificationConfigurations(
            string id,
            IEnumerable<NotificationConfiguration> notificationConfigurations)
        {
            try
            {
                var removeError = RemoveStrategyReferences(new List<string> {id});
                if (removeError != null)
                {
                    return new ResultTuple<NotificationStrategyRecord>(removeError);
                }

                var result = _notificationStrategyCollection.FindOneAndUpdate(
                    Builders<NotificationStrategyRecord>.Filter.Eq(t => t.Id, id),
                    Builders<NotificationStrategyRecord>.Update.Set(t => t.NotificationConfigurations,
                        notificationConfigurations
                            .Select(config => new NotificationConfigurationRecord(config))
                            .ToList()),
                    new FindOneAndUpdateOptions<NotificationStrategyRecord> {ReturnDocument = ReturnDocument.After});

                // Null means no document has this id; by this point the pull above has already
                // run.
                if (result == null)
                {
                    return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id));
                }

                // The references are pushed from the stored result, so they match exactly the
                // configurations that were written.
                var addRefError = AddStrategyReferences(result.ToNotificationStrategy());
                return (addRefError == null) ? new ResultTuple<NotificationStrategyRecord>(result) : new ResultTuple<NotificationStrategyRecord>(addRefError);
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while trying to replace a strategy's configurations {e}");
                return new ResultTuple<NotificationStrategyRecord>(new Error(NotificationErrorCodes.NotificationDatabaseError));
            }
        }

        /// <summary>
        /// Checks each configuration in order: both ids present, the address group exists, the
        /// message template exists, and both report the same InterpretingServiceName. The first
        /// failure is returned and later configurations are not checked. An empty sequence passes.
        /// </summary>
        private Error ValidateNotificationConfigs(IEnumerable<NotificationConfiguration> notificationConfigurations)
        {
            try
            {
                foreach (var notificationConfig in notificationConfigurations)
                {
                    if (string.IsNullOrEmpty(notificationConfig.AddressGroupId))
                    {
                        return new Error(NotificationErrorCodes.NotificationMissingAddressGroupId);
                    }

                    if (string.IsNullOrEmpty(notificationConfig.MessageTemplateId))
                    {
                        return new Error(NotificationErrorCodes.NotificationMissingMessageTemplateId);
                    }

                    var addressGroup = _addressGroupCollection.Find(t => t.Id.Equals(notificationConfig.AddressGroupId)).FirstOrDefault();
                    if (addressGroup == null)
                    {
                        return new Error(NotificationErrorCodes.NotificationAddressGroupNotFound,
                            notificationConfig.AddressGroupId);
                    }

                    var messageTemplate = _messageTemplateCollection.Find(t => t.Id.Equals(notificationConfig.MessageTemplateId)).FirstOrDefault();
                    if (messageTemplate == null)
                    {
                        return new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound,
                            notificationConfig.MessageTemplateId);
                    }

                    // The group and the template must name the same interpreting service, compared
                    // with ordinal string equality.
                    if (!addressGroup.InterpretingServiceName.Equals(messageTemplate.InterpretingServiceName))
                    {
                        return new Error(NotificationErrorCodes.NotificationIncompatibleAddressGroupAndMessageTemplate);
                    }
                }
                return null;
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                _traceLogger.Error($"Error while iterating through address groups and message templates in the database: {e}");
                return new Error(NotificationErrorCodes.NotificationDatabaseError);
            }
        }

        /// <summary>
        /// Null or empty gives NotificationEmptyId. Anything ObjectId.TryParse rejects, such as
        /// "abc", gives NotificationInvalidId with the id attached. A valid id is 24 hexadecimal
        /// characters.
        /// </summary>
        private static Error ValidateId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return new Error(NotificationErrorCodes.NotificationEmptyId);
            }
            if (!ObjectId.TryParse(id, out _))
            {
                return new Error(NotificationErrorCodes.NotificationInvalidId, id);
            }
            return null;
        }

        /// <summary>
        /// A null sequence passes, and the list methods read that as "select all". Otherwise the
        /// first bad id's error is returned and later ids are not checked.
        /// </summary>
        private static Error ValidateIds(IEnumerable<string> ids)
        {
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    var idError = ValidateId(id);
                    if (idError != null)
                    {
                        return idError;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs usersInfo for the configured user to force a real round trip with authentication.
        /// Only TimeoutException, which the driver raises when no server can be selected, is turned
        /// into an Error here. Authentication and other driver errors propagate to the catch in
        /// TrySetConfiguration.
        /// </summary>
        private Error TestConnection(string user)
        {
            try
            {
                _database.RunCommand<BsonDocument>(new BsonDocument("usersInfo", user));
            }
            catch (TimeoutException e)
            {
                _traceLogger.Error("Unable to authenticate connection to Mongo database. Please check Notification.json in the Config directory: {0}.", e.Message);
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration);
            }

            return null;
        }
    }
}

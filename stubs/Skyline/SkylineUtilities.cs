// Stand-in for the host framework's utility library: results, templates, MongoDB settings and key encoding.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }

        public Error Error { get; }

        public bool HasError => Error != null;
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized = new ErrorCode("Unauthorized", 10001, "The caller is not authorized.", HttpStatusCode.Unauthorized);

        public static readonly ErrorCode InvalidRequestBody = new ErrorCode("InvalidRequestBody", 10002, "The request body is not valid: {0}", HttpStatusCode.BadRequest);
    }

    public static class RegexUtility
    {
        private static readonly Regex Placeholder = new Regex(@"\{\{\s*([^{}]+?)\s*\}\}");

        /// <summary>
        /// Fills each {{name}} placeholder from the fields; an unknown name stays as written.
        /// </summary>
        public static string ExpandTemplatedString(string text, IReadOnlyDictionary<string, string> fields)
            => text == null ? null : Placeholder.Replace(text, t => fields != null && fields.TryGetValue(t.Groups[1].Value, out var value) ? value : t.Value);
    }

    /// <summary>
    /// Serializes a string-keyed dictionary as a document, encoding the key characters MongoDB can't store
    /// (%, . and a leading $) and decoding them on read.
    /// </summary>
    public class KeyEncodingDictionarySerializer<TValue> : SerializerBase<Dictionary<string, TValue>>
    {
        private static readonly Regex Encoded = new Regex("%(25|2E|24)");

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Dictionary<string, TValue> value)
        {
            if (value == null)
            {
                context.Writer.WriteNull();
                return;
            }

            var valueSerializer = BsonSerializer.LookupSerializer<TValue>();
            context.Writer.WriteStartDocument();
            foreach (var pair in value)
            {
                var key = pair.Key.Replace("%", "%25").Replace(".", "%2E");
                context.Writer.WriteName(key.StartsWith('$') ? "%24" + key[1..] : key);
                valueSerializer.Serialize(context, pair.Value);
            }

            context.Writer.WriteEndDocument();
        }

        public override Dictionary<string, TValue> Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            if (context.Reader.CurrentBsonType == BsonType.Null)
            {
                context.Reader.ReadNull();
                return null;
            }

            var valueSerializer = BsonSerializer.LookupSerializer<TValue>();
            var result = new Dictionary<string, TValue>();
            context.Reader.ReadStartDocument();
            while (context.Reader.ReadBsonType() != BsonType.EndOfDocument)
            {
                var key = Encoded.Replace(context.Reader.ReadName(), t => t.Value == "%2E" ? "." : t.Value == "%24" ? "$" : "%");
                result[key] = valueSerializer.Deserialize(context);
            }

            context.Reader.ReadEndDocument();
            return result;
        }
    }

    public class KeyEncodingDictionarySerializer : KeyEncodingDictionarySerializer<string>
    {
    }

    /// <summary>
    /// Builds the MongoDB connection string from the Mongo.* settings; it is empty when a setting is unusable.
    /// </summary>
    public class MongoConnectionSettings
    {
        private const string DefaultPort = "27018";

        public MongoConnectionSettings(Dictionary<string, string> configuration, string defaultUser, string defaultPassword, string defaultDatabase, ITraceLogger logger)
        {
            string Setting(string key, string defaultValue) => ConfigurationManagerService.GetValue(configuration, key, defaultValue);
            var host = Setting("Mongo.Host", "localhost");
            var port = Setting("Mongo.Port", DefaultPort);
            var user = Setting("Mongo.User", defaultUser);
            var password = Setting("Mongo.Password", defaultPassword);
            Database = Setting("Mongo.Database", defaultDatabase);
            port = port == "0" ? DefaultPort : port;

            if (string.IsNullOrEmpty(host) || !ushort.TryParse(port, out _) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(Database))
            {
                logger.Error("Unusable Mongo.* settings");
                ConnectionString = string.Empty;
                return;
            }

            ConnectionString = $"mongodb://{Uri.EscapeDataString(user)}:{WebUtility.UrlEncode(password)}@{host}:{port}/{Database}";
        }

        public string ConnectionString { get; }

        public string Database { get; }
    }

    public static class MongoDatabaseExtensions
    {
        /// <summary>
        /// One read from the collection, so an unreachable server or refused sign-in shows at once.
        /// </summary>
        public static void TestConnection(this IMongoDatabase database, string collectionName)
            => database.GetCollection<BsonDocument>(collectionName).Find(FilterDefinition<BsonDocument>.Empty).Limit(1).FirstOrDefault();
    }
}

namespace NationalInstruments.Skyline.Shared.Helper
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// One item as a sequence.
        /// </summary>
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }
    }
}

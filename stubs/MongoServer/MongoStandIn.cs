// Stand-in for a MongoDB server: the wire protocol on 127.0.0.1, SCRAM-SHA-256 sign-in and the commands the store sends, data in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public sealed class MongoStandIn : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const int Iterations = 4096;

        private static readonly string[] OpenCommands = { "hello", "ismaster", "saslstart", "saslcontinue", "ping", "endsessions" };

        private readonly TcpListener _listener;
        private readonly string _user;
        private readonly byte[] _salt = RandomNumberGenerator.GetBytes(16);
        private readonly byte[] _saltedPassword;
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();
        private int _lastId;

        public MongoStandIn(int port, string user, string password)
        {
            _user = user;
            _saltedPassword = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), _salt, Iterations, HashAlgorithmName.SHA256, 32);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Answers one connection's messages in turn: OP_QUERY (the first hello) with OP_REPLY, OP_MSG with OP_MSG.
        /// </summary>
        private void Serve(TcpClient client)
        {
            var connection = new Connection();
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (ReadExactly(stream, 16) is { } header)
                    {
                        var requestId = BitConverter.ToInt32(header, 4);
                        var opCode = BitConverter.ToInt32(header, 12);
                        var body = ReadExactly(stream, BitConverter.ToInt32(header, 0) - 16);
                        if (body == null || (opCode != OpQuery && opCode != OpMsg))
                        {
                            return;
                        }

                        var reply = opCode == OpQuery ? AnswerQuery(body, connection) : AnswerMessage(body, connection);
                        var replyBody = reply.ToBson();
                        var prefix = opCode == OpQuery ? new byte[20] : new byte[5];
                        if (opCode == OpQuery)
                        {
                            BitConverter.GetBytes(1).CopyTo(prefix, 16);
                        }

                        var output = new MemoryStream();
                        output.Write(BitConverter.GetBytes(16 + prefix.Length + replyBody.Length));
                        output.Write(BitConverter.GetBytes(Interlocked.Increment(ref _lastId)));
                        output.Write(BitConverter.GetBytes(requestId));
                        output.Write(BitConverter.GetBytes(opCode == OpQuery ? OpReply : OpMsg));
                        output.Write(prefix);
                        output.Write(replyBody);
                        stream.Write(output.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            return stream.ReadAtLeast(buffer, count, false) == count ? buffer : null;
        }

        private static BsonDocument ReadDocument(byte[] data, ref int offset)
        {
            var length = BitConverter.ToInt32(data, offset);
            var document = BsonSerializer.Deserialize<BsonDocument>(data.AsSpan(offset, length).ToArray());
            offset += length;
            return document;
        }

        private static string ReadCString(byte[] data, ref int offset)
        {
            var end = Array.IndexOf(data, (byte)0, offset);
            var text = Encoding.UTF8.GetString(data, offset, end - offset);
            offset = end + 1;
            return text;
        }

        /// <summary>
        /// OP_QUERY: flags, collection name, skip, count, then the command.
        /// </summary>
        private BsonDocument AnswerQuery(byte[] body, Connection connection)
        {
            var offset = 4;
            var collection = ReadCString(body, ref offset);
            offset += 8;
            var command = ReadDocument(body, ref offset);
            command["$db"] = collection.Split('.')[0];
            return Answer(command, connection);
        }

        /// <summary>
        /// OP_MSG: flags, then a kind 0 section (the command) and kind 1 sections (document sequences).
        /// </summary>
        private BsonDocument AnswerMessage(byte[] body, Connection connection)
        {
            var end = (BitConverter.ToUInt32(body, 0) & 1) == 1 ? body.Length - 4 : body.Length;
            var offset = 4;
            var command = new BsonDocument();
            var sequences = new List<BsonElement>();
            while (offset < end)
            {
                if (body[offset++] == 0)
                {
                    command = ReadDocument(body, ref offset);
                    continue;
                }

                var sectionEnd = offset + BitConverter.ToInt32(body, offset);
                offset += 4;
                var name = ReadCString(body, ref offset);
                var documents = new BsonArray();
                while (offset < sectionEnd)
                {
                    documents.Add(ReadDocument(body, ref offset));
                }

                sequences.Add(new BsonElement(name, documents));
            }

            command.AddRange(sequences);
            return Answer(command, connection);
        }

        private BsonDocument Answer(BsonDocument command, Connection connection)
        {
            var name = command.GetElement(0).Name;
            if (!connection.Authenticated && !OpenCommands.Contains(name.ToLowerInvariant()))
            {
                return Failure(13, "Unauthorized", $"command {name} requires authentication");
            }

            try
            {
                lock (_collections)
                {
                    switch (name.ToLowerInvariant())
                    {
                        case "hello":
                        case "ismaster":
                            return Hello(command);
                        case "saslstart":
                            return SaslStart(command, connection);
                        case "saslcontinue":
                            return SaslContinue(command, connection);
                        case "ping":
                        case "endsessions":
                        case "killcursors":
                            return new BsonDocument("ok", 1.0);
                        case "find":
                            return Find(command);
                        case "insert":
                            return Insert(command);
                        case "update":
                            return Update(command);
                        case "delete":
                            return Delete(command);
                        case "findandmodify":
                            return FindAndModify(command);
                        default:
                            return Failure(59, "CommandNotFound", $"no such command: '{name}'");
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                return Failure(2, "BadValue", ex.Message);
            }
        }

        private static BsonDocument Failure(int code, string codeName, string message)
            => new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

        private static BsonDocument Hello(BsonDocument command)
        {
            var reply = new BsonDocument
            {
                { "helloOk", true },
                { "ismaster", true },
                { "isWritablePrimary", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow },
                { "minWireVersion", 0 },
                { "maxWireVersion", 17 },
                { "readOnly", false }
            };
            if (command.Contains("saslSupportedMechs"))
            {
                reply["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-256" };
            }

            reply["ok"] = 1.0;
            return reply;
        }

        private static Dictionary<string, string> ScramFields(string message)
            => message.Split(',').Where(t => t.Length > 1 && t[1] == '=').ToDictionary(t => t[..1], t => t[2..]);

        /// <summary>
        /// SCRAM-SHA-256 (RFC 7677), first step: the client's user and nonce in, salt, iterations and nonce out.
        /// </summary>
        private BsonDocument SaslStart(BsonDocument command, Connection connection)
        {
            if (command.GetValue("mechanism", string.Empty).AsString != "SCRAM-SHA-256")
            {
                return Failure(2, "BadValue", "Unsupported mechanism");
            }

            var clientFirst = Encoding.UTF8.GetString(command["payload"].AsByteArray);
            connection.ClientFirstBare = clientFirst[(clientFirst.IndexOf(",,", StringComparison.Ordinal) + 2)..];
            var fields = ScramFields(connection.ClientFirstBare);
            connection.User = fields.GetValueOrDefault("n");
            connection.Nonce = fields.GetValueOrDefault("r") + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            connection.ServerFirst = $"r={connection.Nonce},s={Convert.ToBase64String(_salt)},i={Iterations}";
            return SaslReply(false, connection.ServerFirst);
        }

        /// <summary>
        /// Second step: checks the client's proof against the stored key and answers with the server's signature.
        /// </summary>
        private BsonDocument SaslContinue(BsonDocument command, Connection connection)
        {
            if (connection.ServerFirst == null)
            {
                return SaslReply(true, string.Empty);
            }

            var clientFinal = Encoding.UTF8.GetString(command["payload"].AsByteArray);
            var proofAt = clientFinal.LastIndexOf(",p=", StringComparison.Ordinal);
            var fields = ScramFields(clientFinal);
            var authMessage = $"{connection.ClientFirstBare},{connection.ServerFirst},{(proofAt < 0 ? clientFinal : clientFinal[..proofAt])}";
            var clientKey = HMACSHA256.HashData(_saltedPassword, Encoding.UTF8.GetBytes("Client Key"));
            var clientSignature = HMACSHA256.HashData(SHA256.HashData(clientKey), Encoding.UTF8.GetBytes(authMessage));
            var proof = fields.TryGetValue("p", out var p) ? Convert.FromBase64String(p) : Array.Empty<byte>();
            var expected = clientKey.Select((t, i) => (byte)(t ^ clientSignature[i])).ToArray();
            connection.ServerFirst = null;
            if (connection.User != _user || fields.GetValueOrDefault("r") != connection.Nonce || !CryptographicOperations.FixedTimeEquals(proof, expected))
            {
                return Failure(18, "AuthenticationFailed", "Authentication failed.");
            }

            connection.Authenticated = true;
            var serverKey = HMACSHA256.HashData(_saltedPassword, Encoding.UTF8.GetBytes("Server Key"));
            return SaslReply(true, "v=" + Convert.ToBase64String(HMACSHA256.HashData(serverKey, Encoding.UTF8.GetBytes(authMessage))));
        }

        private static BsonDocument SaslReply(bool done, string payload)
            => new BsonDocument { { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) }, { "ok", 1.0 } };

        private List<BsonDocument> Collection(BsonDocument command, string name)
        {
            var key = $"{command["$db"].AsString}.{command[name].AsString}";
            if (!_collections.TryGetValue(key, out var documents))
            {
                _collections[key] = documents = new List<BsonDocument>();
            }

            return documents;
        }

        private BsonDocument Find(BsonDocument command)
        {
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            var found = Collection(command, "find").Where(t => Matches(t, filter));
            found = limit > 0 ? found.Take(limit) : found;
            var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
            var batch = new BsonArray(found.Select(t => Project(t, projection)));
            var cursor = new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", $"{command["$db"]}.{command["find"]}" } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private BsonDocument Insert(BsonDocument command)
        {
            var documents = command["documents"].AsBsonArray.Select(t => t.AsBsonDocument.DeepClone().AsBsonDocument).ToList();
            Collection(command, "insert").AddRange(documents);
            return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
        }

        private BsonDocument Update(BsonDocument command)
        {
            var collection = Collection(command, "update");
            var matched = 0;
            foreach (var statement in command["updates"].AsBsonArray.Select(t => t.AsBsonDocument))
            {
                var targets = collection.Where(t => Matches(t, statement["q"].AsBsonDocument)).ToList();
                targets = statement.GetValue("multi", false).ToBoolean() ? targets : targets.Take(1).ToList();
                targets.ForEach(t => Apply(collection, t, statement["u"].AsBsonDocument));
                matched += targets.Count;
            }

            return new BsonDocument { { "n", matched }, { "nModified", matched }, { "ok", 1.0 } };
        }

        private BsonDocument Delete(BsonDocument command)
        {
            var collection = Collection(command, "delete");
            var deleted = 0;
            foreach (var statement in command["deletes"].AsBsonArray.Select(t => t.AsBsonDocument))
            {
                var targets = collection.Where(t => Matches(t, statement["q"].AsBsonDocument)).ToList();
                targets = statement.GetValue("limit", 0).ToInt32() == 1 ? targets.Take(1).ToList() : targets;
                deleted += targets.Count(collection.Remove);
            }

            return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
        }

        private BsonDocument FindAndModify(BsonDocument command)
        {
            var collection = Collection(command, "findAndModify");
            var target = collection.FirstOrDefault(t => Matches(t, command.GetValue("query", new BsonDocument()).AsBsonDocument));
            BsonValue value = BsonNull.Value;
            if (target != null)
            {
                var before = target.DeepClone();
                target = Apply(collection, target, command["update"].AsBsonDocument);
                value = command.GetValue("new", false).ToBoolean() ? target.DeepClone() : before;
            }

            var lastError = new BsonDocument { { "n", target == null ? 0 : 1 }, { "updatedExisting", target != null } };
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", value }, { "ok", 1.0 } };
        }

        /// <summary>
        /// Applies $set, $push and $pullAll, or replaces the document (keeping its _id); returns the document as stored.
        /// </summary>
        private static BsonDocument Apply(List<BsonDocument> collection, BsonDocument document, BsonDocument update)
        {
            if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$'))
            {
                var replacement = new BsonDocument("_id", document["_id"]).Merge(update.DeepClone().AsBsonDocument, false);
                collection[collection.IndexOf(document)] = replacement;
                return replacement;
            }

            foreach (var operation in update)
            {
                foreach (var field in operation.Value.AsBsonDocument)
                {
                    switch (operation.Name)
                    {
                        case "$set":
                            document[field.Name] = field.Value.DeepClone();
                            break;
                        case "$push":
                            var values = field.Value is BsonDocument push && push.Contains("$each") ? push["$each"].AsBsonArray : new BsonArray { field.Value };
                            document[field.Name] = document.GetValue(field.Name, BsonNull.Value) is BsonArray array ? array.AddRange(values.DeepClone().AsBsonArray) : values.DeepClone();
                            break;
                        case "$pullAll":
                            if (document.GetValue(field.Name, BsonNull.Value) is BsonArray list)
                            {
                                document[field.Name] = new BsonArray(list.Where(t => !field.Value.AsBsonArray.Contains(t)));
                            }

                            break;
                        default:
                            throw new NotSupportedException($"Unknown update operator {operation.Name}");
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// Filters: {}, equality, $eq and $in on top-level fields.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var condition in filter)
            {
                var value = document.GetValue(condition.Name, BsonNull.Value);
                if (condition.Value is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
                {
                    foreach (var operation in operators)
                    {
                        var matches = operation.Name switch
                        {
                            "$eq" => value.Equals(operation.Value),
                            "$in" => operation.Value.AsBsonArray.Contains(value),
                            _ => throw new NotSupportedException($"Unknown query operator {operation.Name}")
                        };
                        if (!matches)
                        {
                            return false;
                        }
                    }
                }
                else if (!value.Equals(condition.Value))
                {
                    return false;
                }
            }

            return true;
        }

        private static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            if (projection.ElementCount == 0)
            {
                return document;
            }

            var including = projection.Any(t => t.Value.ToBoolean());
            return new BsonDocument(document.Where(t => projection.Contains(t.Name)
                ? projection[t.Name].ToBoolean()
                : !including || t.Name == "_id"));
        }

        private sealed class Connection
        {
            public bool Authenticated { get; set; }

            public string User { get; set; }

            public string Nonce { get; set; }

            public string ClientFirstBare { get; set; }

            public string ServerFirst { get; set; }
        }
    }
}

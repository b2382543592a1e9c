// Stand-in for the host framework's message bus library: errors, the managed service base and an in-process bus.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        void Error(string format, params object[] args);
    }

    public interface IAmqpServiceCommunicator
    {
        /// <summary>
        /// Sends a request and returns the reply, or null when no service answers.
        /// </summary>
        GenericMessage PublishRequest(Message request);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error kind: its name, number, message format and the HTTP status it maps to.
    /// </summary>
    public class ErrorCode
    {
        public ErrorCode(string name, int code, string message, HttpStatusCode httpStatusCode)
        {
            Name = name;
            Code = code;
            Message = message;
            HttpStatusCode = httpStatusCode;
        }

        public string Name { get; }

        public int Code { get; }

        public string Message { get; }

        public HttpStatusCode HttpStatusCode { get; }
    }

    public class Error
    {
        [JsonConstructor]
        private Error()
        {
        }

        public Error(ErrorCode errorCode, params object[] args)
        {
            Name = errorCode.Name;
            Code = errorCode.Code;
            Message = args.Length == 0 ? errorCode.Message : string.Format(errorCode.Message, args);
            Args = args.Select(t => t?.ToString()).ToList();
            HttpStatusCode = errorCode.HttpStatusCode;
        }

        public string Name { get; set; }

        public int Code { get; set; }

        public string Message { get; set; }

        public List<string> Args { get; set; }

        public HttpStatusCode HttpStatusCode { get; set; }

        public override string ToString() => $"{Name} ({Code}): {Message}";
    }

    public class SkylineException : Exception
    {
        public SkylineException(Error error)
            : base(error.ToString())
        {
            Error = error;
        }

        public Error Error { get; }
    }

    /// <summary>
    /// A message as it travels on the bus: its type name, the service it is meant for, headers and a JSON body.
    /// </summary>
    public class GenericMessage
    {
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        public string MessageType { get; set; }

        public string Destination { get; set; }

        public string CorrelationId { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Body { get; set; }

        /// <summary>
        /// Set by the receiving subscriber's auth handler.
        /// </summary>
        public AuthResult AuthResult { get; set; }

        public T To<T>()
            where T : Message
        {
            var message = JsonConvert.DeserializeObject<T>(string.IsNullOrEmpty(Body) ? "{}" : Body, JsonSettings);
            message.AuthResult = AuthResult;
            message.CorrelationId = CorrelationId;
            return message;
        }
    }

    /// <summary>
    /// The in-process bus: a request goes to the subscriber of its type (and of its destination, when it names one).
    /// </summary>
    public class MessageService
    {
        private readonly List<MessageSubscriber> _subscribers = new List<MessageSubscriber>();
        private readonly ConcurrentDictionary<string, GenericMessage> _replies = new ConcurrentDictionary<string, GenericMessage>();
        private readonly List<SectionKeyValues> _configuration;

        public MessageService(List<SectionKeyValues> configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The bus that services created from now on join; the host sets it before it composes them.
        /// </summary>
        public static MessageService Current { get; set; } = new MessageService(new List<SectionKeyValues>());

        public List<SectionKeyValues> GetConfiguration(IEnumerable<string> sections)
            => _configuration.Where(t => sections.Contains(t.Section)).ToList();

        public void Subscribe(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        public void Unsubscribe(MessageSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Delivers the request and returns the reply its handler published, or null when nobody answered.
        /// </summary>
        public GenericMessage Request(GenericMessage request)
        {
            MessageSubscriber subscriber;
            lock (_subscribers)
            {
                subscriber = _subscribers.FirstOrDefault(t =>
                    (request.Destination == null || t.Name == request.Destination) && t.Handles(request.MessageType));
            }

            if (subscriber == null)
            {
                return null;
            }

            request.CorrelationId = Guid.NewGuid().ToString();
            _replies[request.CorrelationId] = null;
            subscriber.Deliver(request);
            _replies.TryRemove(request.CorrelationId, out var reply);
            return reply;
        }

        public void Publish(GenericMessage reply)
        {
            if (reply.CorrelationId != null && _replies.ContainsKey(reply.CorrelationId))
            {
                _replies[reply.CorrelationId] = reply;
            }
        }
    }

    public class MessageSubscriber
    {
        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _callbacks = new ConcurrentDictionary<string, Action<GenericMessage>>();
        private readonly Func<GenericMessage, AuthResult> _authenticate;
        private readonly ITraceLogger _traceLogger;

        public MessageSubscriber(string name, Func<GenericMessage, AuthResult> authenticate, ITraceLogger traceLogger)
        {
            Name = name;
            _authenticate = authenticate;
            _traceLogger = traceLogger;
        }

        public string Name { get; }

        public void RegisterCallback(Type messageType, Action<GenericMessage> callback) => _callbacks[messageType.Name] = callback;

        public bool Handles(string messageType) => _callbacks.ContainsKey(messageType);

        public void Deliver(GenericMessage message)
        {
            message.AuthResult = _authenticate?.Invoke(message);
            try
            {
                _callbacks[message.MessageType](message);
            }
            catch (Exception ex)
            {
                _traceLogger.Error($"Unhandled exception while handling {message.MessageType}: {ex}");
            }
        }
    }

    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Func<ITraceLogger, ApiKeyAuthHandler> CreateAuthHandler { get; set; }
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool NoConfigurationRequest { get; set; }

        public List<string> ConfigurationSections { get; set; } = new List<string>();

        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }
    }

    /// <summary>
    /// Writes a service's log lines to stderr.
    /// </summary>
    public class TraceLogger : ITraceLogger
    {
        private readonly string _name;

        public TraceLogger(string name)
        {
            _name = name;
        }

        public void Error(string format, params object[] args)
            => Console.Error.WriteLine($"[{_name}] error: {(args.Length == 0 ? format : string.Format(format, args))}");
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            MessageService = MessageService.Current;
            TraceLogger = new TraceLogger(builder.Name);
            var authHandler = builder.WorkSubscriberBuilder?.CreateAuthHandler?.Invoke(TraceLogger);
            WorkSubscriber = new MessageSubscriber(builder.WorkSubscriberBuilder?.Name ?? builder.Name, authHandler == null ? null : authHandler.Authenticate, TraceLogger);
            InstanceSubscriber = new MessageSubscriber($"{builder.Name}.{Guid.NewGuid()}", null, TraceLogger);
        }

        public ITraceLogger TraceLogger { get; }

        public MessageService MessageService { get; }

        public MessageSubscriber WorkSubscriber { get; }

        public MessageSubscriber InstanceSubscriber { get; }

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
            => WorkSubscriber.RegisterCallback(messageType, callback);

        /// <summary>
        /// Hands the requested configuration sections to TrySetConfiguration; on success the service starts taking work.
        /// </summary>
        protected void Initialize()
        {
            var sections = _builder.NoConfigurationRequest
                ? new List<SectionKeyValues>()
                : MessageService.GetConfiguration(_builder.ConfigurationSections);
            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error($"Configuration refused: {error}");
                throw new SkylineException(error);
            }

            MessageService.Subscribe(WorkSubscriber);
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections) => null;

        protected void PublishResponse(Message response) => MessageService.Publish(response.ToGenericMessage());

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                MessageService.Unsubscribe(WorkSubscriber);
            }
        }
    }

    public static class ConfigurationManagerService
    {
        /// <summary>
        /// The key values of the named section, or null when there is no such section.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
            => sections?.FirstOrDefault(t => t.Section == name)?.KeyValues;

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
            => section.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public class AmqpServiceCommunicator : IAmqpServiceCommunicator
    {
        private readonly MessageService _messageService;

        public AmqpServiceCommunicator(MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, MessageService messageService)
        {
            _messageService = messageService;
        }

        public GenericMessage PublishRequest(Message request) => _messageService.Request(request.ToGenericMessage());
    }
}

// Stand-in for the host framework's message library: message bases, error codes, HTTP and configuration messages.
using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineMessageLibrary
{
    /// <summary>
    /// A typed bus message; it travels as a GenericMessage named after its type, with itself as the JSON body.
    /// </summary>
    public abstract class Message
    {
        [JsonIgnore]
        public AuthResult AuthResult { get; set; }

        [JsonIgnore]
        public string CorrelationId { get; set; }

        /// <summary>
        /// The service the message is meant for; null for any service that takes its type.
        /// </summary>
        [JsonIgnore]
        public virtual string Destination => null;

        public GenericMessage ToGenericMessage() => new GenericMessage
        {
            MessageType = GetType().Name,
            Destination = Destination,
            CorrelationId = CorrelationId,
            Body = JsonConvert.SerializeObject(this, GenericMessage.JsonSettings)
        };
    }

    /// <summary>
    /// A reply: it refers back to its request and carries either an Error or its result.
    /// </summary>
    public abstract class ResponseMessage : Message
    {
        protected ResponseMessage()
        {
        }

        protected ResponseMessage(Message request, Error error)
        {
            CorrelationId = request.CorrelationId;
            Error = error;
        }

        public Error Error { get; set; }

        [JsonIgnore]
        public bool HasError => Error != null;
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.Errors
{
    public static class NotificationErrorCodes
    {
        public static readonly ErrorCode NotificationMissingAddressGroup = new ErrorCode(nameof(NotificationMissingAddressGroup), 25001, "An address group is required.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationMissingMessageTemplate = new ErrorCode(nameof(NotificationMissingMessageTemplate), 25002, "A message template is required.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationMissingNotificationStrategy = new ErrorCode(nameof(NotificationMissingNotificationStrategy), 25003, "A notification strategy is required.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationMissingAddressGroupId = new ErrorCode(nameof(NotificationMissingAddressGroupId), 25004, "An address group ID is required.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationMissingMessageTemplateId = new ErrorCode(nameof(NotificationMissingMessageTemplateId), 25005, "A message template ID is required.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationEmptyId = new ErrorCode(nameof(NotificationEmptyId), 25006, "The ID is empty.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationInvalidId = new ErrorCode(nameof(NotificationInvalidId), 25007, "The ID {0} is not valid.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationIncompatibleAddressGroupAndMessageTemplate = new ErrorCode(nameof(NotificationIncompatibleAddressGroupAndMessageTemplate), 25008, "The address group and message template name different interpreting services.", HttpStatusCode.BadRequest);
        public static readonly ErrorCode NotificationAddressGroupNotFound = new ErrorCode(nameof(NotificationAddressGroupNotFound), 25009, "Address group {0} not found.", HttpStatusCode.NotFound);
        public static readonly ErrorCode NotificationMessageTemplateNotFound = new ErrorCode(nameof(NotificationMessageTemplateNotFound), 25010, "Message template {0} not found.", HttpStatusCode.NotFound);
        public static readonly ErrorCode NotificationNotificationStrategyNotFound = new ErrorCode(nameof(NotificationNotificationStrategyNotFound), 25011, "Notification strategy {0} not found.", HttpStatusCode.NotFound);
        public static readonly ErrorCode NotificationInvalidConfiguration = new ErrorCode(nameof(NotificationInvalidConfiguration), 25012, "The notification service configuration is not valid.", HttpStatusCode.InternalServerError);
        public static readonly ErrorCode NotificationDatabaseError = new ErrorCode(nameof(NotificationDatabaseError), 25013, "A database error occurred.", HttpStatusCode.InternalServerError);
        public static readonly ErrorCode NotificationInterpretingServiceDidNotRespond = new ErrorCode(nameof(NotificationInterpretingServiceDidNotRespond), 25014, "The interpreting service did not respond.", HttpStatusCode.ServiceUnavailable);
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages
{
    /// <summary>
    /// An HTTP request forwarded by the web front.
    /// </summary>
    public class HttpRequest : Message
    {
        public string Method { get; set; }

        public string Path { get; set; }

        public string Query { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public string Body { get; set; }
    }

    public class HttpResponse : ResponseMessage
    {
        [JsonConstructor]
        private HttpResponse()
        {
        }

        public HttpResponse(HttpRequest request, HttpStatusCode statusCode, string body)
            : base(request, null)
        {
            StatusCode = (int)statusCode;
            Body = body;
            if (body != null)
            {
                Headers["Content-Type"] = "application/json";
            }
        }

        public int StatusCode { get; set; }

        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public string Body { get; set; }
    }

    public static class HttpMessageExtensions
    {
        public static HttpRequest ToHttpRequest(this GenericMessage message) => message.To<HttpRequest>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// One configuration section and its key values.
    /// </summary>
    public class SectionKeyValues
    {
        public string Section { get; set; }

        public Dictionary<string, string> KeyValues { get; set; } = new Dictionary<string, string>();
    }
}

// Stand-in for the host framework's notification messages: the models, the bus requests and responses, and their converters.
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages
{
    [Flags]
    public enum Updates
    {
        None = 0,
        DisplayName = 1,
        Properties = 2,
        Fields = 4,
        Description = 8,
        NotificationConfigurations = 16
    }

    public class AddressGroup
    {
        public string Id { get; set; }

        public string InterpretingServiceName { get; set; }

        public string DisplayName { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public Dictionary<string, List<string>> Fields { get; set; }

        public List<string> ReferencingNotificationStrategies { get; set; }
    }

    public class MessageTemplate
    {
        public string Id { get; set; }

        public string InterpretingServiceName { get; set; }

        public string DisplayName { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public Dictionary<string, string> Fields { get; set; }

        public List<string> ReferencingNotificationStrategies { get; set; }
    }

    public class NotificationConfiguration
    {
        public string AddressGroupId { get; set; }

        public string MessageTemplateId { get; set; }

        public bool IsExpanded { get; set; }

        public AddressGroup AddressGroup { get; set; }

        public MessageTemplate MessageTemplate { get; set; }
    }

    public class NotificationStrategy
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<NotificationConfiguration> NotificationConfigurations { get; set; }
    }

    /// <summary>
    /// A response that carries either an Error or one result.
    /// </summary>
    public abstract class NotificationResponse<T> : ResponseMessage
    {
        protected NotificationResponse(Message request, Error error) : base(request, error) { }

        protected NotificationResponse(Message request, T result) : base(request, null)
        {
            Result = result;
        }

        public T Result { get; set; }
    }

    /// <summary>
    /// A delete's response: either an Error or the ids deleted and the ids not found.
    /// </summary>
    public abstract class NotificationDeleteResponse : ResponseMessage
    {
        protected NotificationDeleteResponse(Message request, Error error) : base(request, error) { }

        protected NotificationDeleteResponse(Message request, List<string> deleted, List<string> notFound) : base(request, null)
        {
            Deleted = deleted;
            NotFound = notFound;
        }

        public List<string> Deleted { get; set; }

        public List<string> NotFound { get; set; }
    }

    public class NotificationCreateAddressGroupRequest : Message
    {
        public AddressGroup AddressGroup { get; set; }
    }

    public class NotificationGetAddressGroupRequest : Message
    {
        public string Id { get; set; }
    }

    public class NotificationUpdateAddressGroupRequest : Message
    {
        public string Id { get; set; }

        public Updates Updates { get; set; }

        public string DisplayName { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public Dictionary<string, List<string>> Fields { get; set; }
    }

    public class NotificationDeleteAddressGroupsRequest : Message
    {
        public List<string> Ids { get; set; }
    }

    public class NotificationGetAddressGroupsRequest : Message
    {
        public List<string> Ids { get; set; }
    }

    public class NotificationCreateAddressGroupResponse : NotificationResponse<AddressGroup>
    {
        public NotificationCreateAddressGroupResponse(Message request, Error error) : base(request, error) { }

        public NotificationCreateAddressGroupResponse(Message request, AddressGroup result) : base(request, result) { }
    }

    public class NotificationGetAddressGroupResponse : NotificationResponse<AddressGroup>
    {
        public NotificationGetAddressGroupResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetAddressGroupResponse(Message request, AddressGroup result) : base(request, result) { }
    }

    public class NotificationUpdateAddressGroupResponse : NotificationResponse<AddressGroup>
    {
        public NotificationUpdateAddressGroupResponse(Message request, Error error) : base(request, error) { }

        public NotificationUpdateAddressGroupResponse(Message request, AddressGroup result) : base(request, result) { }
    }

    public class NotificationDeleteAddressGroupsResponse : NotificationDeleteResponse
    {
        public NotificationDeleteAddressGroupsResponse(Message request, Error error) : base(request, error) { }

        public NotificationDeleteAddressGroupsResponse(Message request, List<string> deleted, List<string> notFound) : base(request, deleted, notFound) { }
    }

    public class NotificationGetAddressGroupsResponse : NotificationResponse<List<AddressGroup>>
    {
        public NotificationGetAddressGroupsResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetAddressGroupsResponse(Message request, List<AddressGroup> result) : base(request, result) { }
    }

    public class NotificationCreateMessageTemplateRequest : Message
    {
        public MessageTemplate MessageTemplate { get; set; }
    }

    public class NotificationGetMessageTemplateRequest : Message
    {
        public string Id { get; set; }
    }

    public class NotificationUpdateMessageTemplateRequest : Message
    {
        public string Id { get; set; }

        public Updates Updates { get; set; }

        public string DisplayName { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public Dictionary<string, string> Fields { get; set; }
    }

    public class NotificationDeleteMessageTemplatesRequest : Message
    {
        public List<string> Ids { get; set; }
    }

    public class NotificationGetMessageTemplatesRequest : Message
    {
        public List<string> Ids { get; set; }
    }

    public class NotificationCreateMessageTemplateResponse : NotificationResponse<MessageTemplate>
    {
        public NotificationCreateMessageTemplateResponse(Message request, Error error) : base(request, error) { }

        public NotificationCreateMessageTemplateResponse(Message request, MessageTemplate result) : base(request, result) { }
    }

    public class NotificationGetMessageTemplateResponse : NotificationResponse<MessageTemplate>
    {
        public NotificationGetMessageTemplateResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetMessageTemplateResponse(Message request, MessageTemplate result) : base(request, result) { }
    }

    public class NotificationUpdateMessageTemplateResponse : NotificationResponse<MessageTemplate>
    {
        public NotificationUpdateMessageTemplateResponse(Message request, Error error) : base(request, error) { }

        public NotificationUpdateMessageTemplateResponse(Message request, MessageTemplate result) : base(request, result) { }
    }

    public class NotificationDeleteMessageTemplatesResponse : NotificationDeleteResponse
    {
        public NotificationDeleteMessageTemplatesResponse(Message request, Error error) : base(request, error) { }

        public NotificationDeleteMessageTemplatesResponse(Message request, List<string> deleted, List<string> notFound) : base(request, deleted, notFound) { }
    }

    public class NotificationGetMessageTemplatesResponse : NotificationResponse<List<MessageTemplate>>
    {
        public NotificationGetMessageTemplatesResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetMessageTemplatesResponse(Message request, List<MessageTemplate> result) : base(request, result) { }
    }

    public class NotificationCreateNotificationStrategyRequest : Message
    {
        public NotificationStrategy NotificationStrategy { get; set; }
    }

    public class NotificationGetNotificationStrategyRequest : Message
    {
        public string Id { get; set; }

        public bool ExpandNotificationConfigurations { get; set; }
    }

    public class NotificationUpdateNotificationStrategyRequest : Message
    {
        public string Id { get; set; }

        public Updates Updates { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<NotificationConfiguration> NotificationConfigurations { get; set; }
    }

    public class NotificationDeleteNotificationStrategiesRequest : Message
    {
        public List<string> Ids { get; set; }
    }

    public class NotificationGetNotificationStrategiesRequest : Message
    {
        public List<string> Ids { get; set; }

        public bool ExpandNotificationConfigurations { get; set; }
    }

    public class NotificationApplyNotificationStrategiesRequest : Message
    {
        public List<string> Ids { get; set; }

        public Dictionary<string, string> MessageTemplateSubstitutionFields { get; set; }
    }

    public class NotificationCreateNotificationStrategyResponse : NotificationResponse<NotificationStrategy>
    {
        public NotificationCreateNotificationStrategyResponse(Message request, Error error) : base(request, error) { }

        public NotificationCreateNotificationStrategyResponse(Message request, NotificationStrategy result) : base(request, result) { }
    }

    public class NotificationGetNotificationStrategyResponse : NotificationResponse<NotificationStrategy>
    {
        public NotificationGetNotificationStrategyResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetNotificationStrategyResponse(Message request, NotificationStrategy result) : base(request, result) { }
    }

    public class NotificationUpdateNotificationStrategyResponse : NotificationResponse<NotificationStrategy>
    {
        public NotificationUpdateNotificationStrategyResponse(Message request, Error error) : base(request, error) { }

        public NotificationUpdateNotificationStrategyResponse(Message request, NotificationStrategy result) : base(request, result) { }
    }

    public class NotificationDeleteNotificationStrategiesResponse : NotificationDeleteResponse
    {
        public NotificationDeleteNotificationStrategiesResponse(Message request, Error error) : base(request, error) { }

        public NotificationDeleteNotificationStrategiesResponse(Message request, List<string> deleted, List<string> notFound) : base(request, deleted, notFound) { }
    }

    public class NotificationGetNotificationStrategiesResponse : NotificationResponse<List<NotificationStrategy>>
    {
        public NotificationGetNotificationStrategiesResponse(Message request, Error error) : base(request, error) { }

        public NotificationGetNotificationStrategiesResponse(Message request, List<NotificationStrategy> result) : base(request, result) { }
    }

    public class NotificationApplyNotificationStrategiesResponse : ResponseMessage
    {
        public NotificationApplyNotificationStrategiesResponse(Message request, Error error) : base(request, error) { }

        public NotificationApplyNotificationStrategiesResponse(Message request, List<string> applied, List<string> notFound) : base(request, null)
        {
            Applied = applied;
            NotFound = notFound;
        }

        public List<string> Applied { get; set; }

        public List<string> NotFound { get; set; }
    }

    /// <summary>
    /// Asks the interpreting service to check address-group fields; it answers with the fields as it keeps them.
    /// </summary>
    public class NotificationValidateAddressGroupRequest : Message
    {
        public NotificationValidateAddressGroupRequest(string interpretingServiceName, Dictionary<string, List<string>> fields)
        {
            InterpretingServiceName = interpretingServiceName;
            Fields = fields;
        }

        public string InterpretingServiceName { get; set; }

        public Dictionary<string, List<string>> Fields { get; set; }

        public override string Destination => InterpretingServiceName;
    }

    public class NotificationValidateAddressGroupResponse : NotificationValidateResponse<Dictionary<string, List<string>>>
    {
        [JsonConstructor]
        private NotificationValidateAddressGroupResponse() { }

        public NotificationValidateAddressGroupResponse(Message request, Error error) : base(request, error) { }

        public NotificationValidateAddressGroupResponse(Message request, Dictionary<string, List<string>> fields) : base(request, fields) { }
    }

    public class NotificationValidateMessageTemplateRequest : Message
    {
        public NotificationValidateMessageTemplateRequest(string interpretingServiceName, Dictionary<string, string> fields)
        {
            InterpretingServiceName = interpretingServiceName;
            Fields = fields;
        }

        public string InterpretingServiceName { get; set; }

        public Dictionary<string, string> Fields { get; set; }

        public override string Destination => InterpretingServiceName;
    }

    public class NotificationValidateMessageTemplateResponse : NotificationValidateResponse<Dictionary<string, string>>
    {
        [JsonConstructor]
        private NotificationValidateMessageTemplateResponse() { }

        public NotificationValidateMessageTemplateResponse(Message request, Error error) : base(request, error) { }

        public NotificationValidateMessageTemplateResponse(Message request, Dictionary<string, string> fields) : base(request, fields) { }
    }

    public abstract class NotificationValidateResponse<T> : ResponseMessage
    {
        protected NotificationValidateResponse() { }

        protected NotificationValidateResponse(Message request, Error error) : base(request, error) { }

        protected NotificationValidateResponse(Message request, T fields) : base(request, null)
        {
            Fields = fields;
        }

        public T Fields { get; set; }
    }

    /// <summary>
    /// Asks the interpreting service to send one notification to the address fields with the filled message fields.
    /// </summary>
    public class NotificationSendNotificationRequest : Message
    {
        public NotificationSendNotificationRequest(string interpretingServiceName, Dictionary<string, List<string>> addressFields, Dictionary<string, string> messageFields)
        {
            InterpretingServiceName = interpretingServiceName;
            AddressFields = addressFields;
            MessageFields = messageFields;
        }

        public string InterpretingServiceName { get; set; }

        public Dictionary<string, List<string>> AddressFields { get; set; }

        public Dictionary<string, string> MessageFields { get; set; }

        public override string Destination => InterpretingServiceName;
    }

    public class NotificationSendNotificationResponse : ResponseMessage
    {
        [JsonConstructor]
        private NotificationSendNotificationResponse() { }

        public NotificationSendNotificationResponse(Message request, Error error) : base(request, error) { }
    }

    public static class NotificationMessageConverters
    {

        public static NotificationCreateAddressGroupRequest ToNotificationCreateAddressGroupRequest(this GenericMessage message) => message.To<NotificationCreateAddressGroupRequest>();

        public static NotificationGetAddressGroupRequest ToNotificationGetAddressGroupRequest(this GenericMessage message) => message.To<NotificationGetAddressGroupRequest>();

        public static NotificationUpdateAddressGroupRequest ToNotificationUpdateAddressGroupRequest(this GenericMessage message) => message.To<NotificationUpdateAddressGroupRequest>();

        public static NotificationDeleteAddressGroupsRequest ToNotificationDeleteAddressGroupsRequest(this GenericMessage message) => message.To<NotificationDeleteAddressGroupsRequest>();

        public static NotificationGetAddressGroupsRequest ToNotificationGetAddressGroupsRequest(this GenericMessage message) => message.To<NotificationGetAddressGroupsRequest>();

        public static NotificationCreateMessageTemplateRequest ToNotificationCreateMessageTemplateRequest(this GenericMessage message) => message.To<NotificationCreateMessageTemplateRequest>();

        public static NotificationGetMessageTemplateRequest ToNotificationGetMessageTemplateRequest(this GenericMessage message) => message.To<NotificationGetMessageTemplateRequest>();

        public static NotificationUpdateMessageTemplateRequest ToNotificationUpdateMessageTemplateRequest(this GenericMessage message) => message.To<NotificationUpdateMessageTemplateRequest>();

        public static NotificationDeleteMessageTemplatesRequest ToNotificationDeleteMessageTemplatesRequest(this GenericMessage message) => message.To<NotificationDeleteMessageTemplatesRequest>();

        public static NotificationGetMessageTemplatesRequest ToNotificationGetMessageTemplatesRequest(this GenericMessage message) => message.To<NotificationGetMessageTemplatesRequest>();

        public static NotificationCreateNotificationStrategyRequest ToNotificationCreateNotificationStrategyRequest(this GenericMessage message) => message.To<NotificationCreateNotificationStrategyRequest>();

        public static NotificationGetNotificationStrategyRequest ToNotificationGetNotificationStrategyRequest(this GenericMessage message) => message.To<NotificationGetNotificationStrategyRequest>();

        public static NotificationUpdateNotificationStrategyRequest ToNotificationUpdateNotificationStrategyRequest(this GenericMessage message) => message.To<NotificationUpdateNotificationStrategyRequest>();

        public static NotificationDeleteNotificationStrategiesRequest ToNotificationDeleteNotificationStrategiesRequest(this GenericMessage message) => message.To<NotificationDeleteNotificationStrategiesRequest>();

        public static NotificationGetNotificationStrategiesRequest ToNotificationGetNotificationStrategiesRequest(this GenericMessage message) => message.To<NotificationGetNotificationStrategiesRequest>();

        public static NotificationApplyNotificationStrategiesRequest ToNotificationApplyNotificationStrategiesRequest(this GenericMessage message) => message.To<NotificationApplyNotificationStrategiesRequest>();
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages.MessageExtensions
{
    public static class NotificationResponseConverters
    {

        public static NotificationValidateAddressGroupResponse ToNotificationValidateAddressGroupResponse(this GenericMessage message) => message.To<NotificationValidateAddressGroupResponse>();

        public static NotificationValidateMessageTemplateResponse ToNotificationValidateMessageTemplateResponse(this GenericMessage message) => message.To<NotificationValidateMessageTemplateResponse>();

        public static NotificationSendNotificationResponse ToNotificationSendNotificationResponse(this GenericMessage message) => message.To<NotificationSendNotificationResponse>();
    }
}

// Stand-in for an interpreting service on the bus: it validates address groups and message templates, and prints
// each notification it is asked to send instead of sending it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using Newtonsoft.Json;

namespace Host
{
    public static class InterpretingService
    {
        private static readonly ErrorCode InvalidAddressGroup = new ErrorCode("InvalidAddressGroup", 26001, "Every address field needs at least one address, and no address may be blank.", HttpStatusCode.BadRequest);
        private static readonly ErrorCode InvalidMessageTemplate = new ErrorCode("InvalidMessageTemplate", 26002, "A message template needs at least one field.", HttpStatusCode.BadRequest);

        public static MessageSubscriber Create(string name, MessageService bus, TextWriter output)
        {
            var subscriber = new MessageSubscriber(name, null, new TraceLogger(name));
            subscriber.RegisterCallback(typeof(NotificationValidateAddressGroupRequest), message =>
            {
                var request = message.To<NotificationValidateAddressGroupRequest>();
                var fields = request.Fields;
                bus.Publish((fields == null || fields.Count == 0 || fields.Values.Any(t => t == null || t.Count == 0 || t.Any(string.IsNullOrWhiteSpace))
                    ? new NotificationValidateAddressGroupResponse(request, new Error(InvalidAddressGroup))
                    : new NotificationValidateAddressGroupResponse(request, fields.ToDictionary(t => t.Key, t => t.Value.Select(a => a.Trim()).ToList()))).ToGenericMessage());
            });
            subscriber.RegisterCallback(typeof(NotificationValidateMessageTemplateRequest), message =>
            {
                var request = message.To<NotificationValidateMessageTemplateRequest>();
                bus.Publish((request.Fields == null || request.Fields.Count == 0
                    ? new NotificationValidateMessageTemplateResponse(request, new Error(InvalidMessageTemplate))
                    : new NotificationValidateMessageTemplateResponse(request, request.Fields)).ToGenericMessage());
            });
            subscriber.RegisterCallback(typeof(NotificationSendNotificationRequest), message =>
            {
                var request = message.To<NotificationSendNotificationRequest>();
                output.WriteLine("sent " + JsonConvert.SerializeObject(new { request.AddressFields, request.MessageFields }, GenericMessage.JsonSettings));
                bus.Publish(new NotificationSendNotificationResponse(request, null).ToGenericMessage());
            });
            return subscriber;
        }
    }
}

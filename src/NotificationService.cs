/*
 * Exposes notification address groups, message templates and notification strategies through two
 * entry points: typed request messages on the message bus, and HTTP requests that also arrive as
 * bus messages and are routed by method and path. The constructor registers one bus callback for
 * each request type plus one for HttpRequest messages, which it hands to an HttpRouter that maps
 * each method and URI template to a HandleHttp method. Both paths end in the same
 * INotificationFacade, and that facade is created only in TrySetConfiguration once the
 * Notification configuration section is found. Facade calls return a result tuple, and each
 * handler turns HasError into an error reply and otherwise wraps Result in the bus or HTTP model
 * type. Bus handlers publish their own response, while HTTP handlers return theirs to
 * HandleHttpRequest, which publishes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Net;
using System.Threading;
using NationalInstruments.Internal;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.Notification.Http.Models;
using NationalInstruments.Skyline.Notification.Http.Requests;
using NationalInstruments.Skyline.Notification.Interfaces;
using NationalInstruments.Skyline.Shared.Helper;
using NationalInstruments.Skyline.SkylineMessageLibrary.Errors;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using AddressGroup = NationalInstruments.Skyline.Notification.Http.Models.AddressGroup;
using MessageTemplate = NationalInstruments.Skyline.Notification.Http.Models.MessageTemplate;
using NotificationStrategy = NationalInstruments.Skyline.Notification.Http.Models.NotificationStrategy;

namespace NationalInstruments.Skyline.Notification
{
    /// <summary>
    /// MEF exports this class as a ManagedServiceBase. The metadata gives the service name, taken
    /// from the Name constant, and the option string "-notification".
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-notification")]
    public class NotificationService : ManagedServiceBase
    {
        /// <summary>
        /// One value serves the service builder, the configuration section lookup, the work
        /// subscriber and the export metadata, so changing it changes all four at once.
        /// </summary>
        public const string Name = "Notification";

        /// <summary>
        /// Built once in the constructor, which adds every route; no other member adds routes.
        /// </summary>
        private readonly HttpRouter _httpRouter;
        /// <summary>
        /// Stays null until TrySetConfiguration succeeds. Every handler below dereferences it
        /// without a null check, so none of them can work before configuration has been applied.
        /// </summary>
        private INotificationFacade _notificationFacade;
        /// <summary>
        /// Set on the first Dispose call with disposing true; no other member of this class reads
        /// it.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Static because it is evaluated as an argument to the base constructor, before this
        /// instance exists. It sets NoConfigurationRequest to false, limits ConfigurationSections
        /// to the single section named Name, and gives the work subscriber a factory that builds an
        /// ApiKeyAuthHandler from the trace logger provider.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name },
                WorkSubscriberBuilder = new MessageBus.MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        /// <summary>
        /// MEF calls this constructor and supplies the imported ManualResetEvent, which is passed
        /// straight to the base class together with the builder.
        /// </summary>
        [ImportingConstructor]
        public NotificationService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            // Each registration pairs a request message type with the method that handles it. The
            // address-group block covers create, get one, update, delete and get many, and the
            // next two blocks repeat those five operations for templates and strategies.
            RegisterWorkSubscriberCallback(typeof(NotificationCreateAddressGroupRequest), HandleCreateAddressGroup);
            RegisterWorkSubscriberCallback(typeof(NotificationGetAddressGroupRequest), HandleGetAddressGroup);
            RegisterWorkSubscriberCallback(typeof(NotificationUpdateAddressGroupRequest), HandleUpdateAddressGroup);
            RegisterWorkSubscriberCallback(typeof(NotificationDeleteAddressGroupsRequest), HandleDeleteAddressGroup);
            RegisterWorkSubscriberCallback(typeof(NotificationGetAddressGroupsRequest), HandleGetAddressGroups);

            RegisterWorkSubscriberCallback(typeof(NotificationCreateMessageTemplateRequest), HandleCreateMessageTemplate);
            RegisterWorkSubscriberCallback(typeof(NotificationGetMessageTemplateRequest), HandleGetMessageTemplate);
            RegisterWorkSubscriberCallback(typeof(NotificationUpdateMessageTemplateRequest), HandleUpdateMessageTemplate);
            RegisterWorkSubscriberCallback(typeof(NotificationDeleteMessageTemplatesRequest), HandleDeleteMessageTemplates);
            RegisterWorkSubscriberCallback(typeof(NotificationGetMessageTemplatesRequest), HandleGetMessageTemplates);

            // Strategies carry a sixth operation, apply, registered after the usual five.
            RegisterWorkSubscriberCallback(typeof(NotificationCreateNotificationStrategyRequest), HandleCreateNotificationStrategy);
            RegisterWorkSubscriberCallback(typeof(NotificationGetNotificationStrategyRequest), HandleGetNotificationStrategy);
            RegisterWorkSubscriberCallback(typeof(NotificationUpdateNotificationStrategyRequest), HandleUpdateNotificationStrategy);
            RegisterWorkSubscriberCallback(typeof(NotificationDeleteNotificationStrategiesRequest), HandleDeleteNotificationStrategies);
            RegisterWorkSubscriberCallback(typeof(NotificationGetNotificationStrategiesRequest), HandleGetNotificationStrategies);
            RegisterWorkSubscriberCallback(typeof(NotificationApplyNotificationStrategiesRequest), HandleApplyNotificationStrategies);

            // HTTP traffic reaches this service as bus messages of type HttpRequest, and this one
            // callback sends all of them to the router built on the following lines.
            RegisterWorkSubscriberCallback(typeof(HttpRequest), HandleHttpRequest);
            // The router logs through the service's TraceLogger.
            _httpRouter = new HttpRouter(TraceLogger, 1);
            // The root and version routes use AddRoute, and their handlers take no AuthResult.
            // Every other route uses AddRouteAuth, and its handler receives an AuthResult that it
            // passes on to the facade.
            _httpRouter.AddRoute(HttpMethod.Get, "ninotification", HandleHttpRootGet);
            _httpRouter.AddRoute(HttpMethod.Get, "ninotification/v{version}", HandleHttpVersionGet);
            // The can-write template fixes v1 in the path, unlike the other routes, which capture
            // {version}.
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v1/can-write", HandleHttpCanWrite);
            // Collection paths take POST to create and GET to list, and {id} paths take GET, PUT
            // and DELETE for one item. For example, DELETE ninotification/v1/address-groups/abc
            // binds version 1 and id "abc".
            _httpRouter.AddRouteAuth(HttpMethod.Post, "ninotification/v{version}/address-groups", HandleHttpCreateAddressGroup);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/address-groups/{id}", HandleHttpGetAddressGroup);
            _httpRouter.AddRouteAuth(HttpMethod.Put, "ninotification/v{version}/address-groups/{id}", HandleHttpUpdateAddressGroup);
            _httpRouter.AddRouteAuth(HttpMethod.Delete, "ninotification/v{version}/address-groups/{id}", HandleHttpDeleteAddressGroup);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/address-groups", HandleHttpGetAllAddressGroups);
            _httpRouter.AddRouteAuth(HttpMethod.Post, "ninotification/v{version}/message-templates", HandleHttpCreateMessageTemplate);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/message-templates/{id}", HandleHttpGetMessageTemplate);
            _httpRouter.AddRouteAuth(HttpMethod.Put, "ninotification/v{version}/message-templates/{id}", HandleHttpUpdateMessageTemplate);
            _httpRouter.AddRouteAuth(HttpMethod.Delete, "ninotification/v{version}/message-templates/{id}", HandleHttpDeleteMessageTemplate);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/message-templates", HandleHttpGetAllMessageTemplates);

            // Strategy routes follow the same pattern and add the /apply path and the
            // apply-dynamic-strategy path.
            _httpRouter.AddRouteAuth(HttpMethod.Post, "ninotification/v{version}/notification-strategies", HandleHttpCreateNotificationStrategy);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/notification-strategies/{id}", HandleHttpGetNotificationStrategy);
            _httpRouter.AddRouteAuth(HttpMethod.Put, "ninotification/v{version}/notification-strategies/{id}", HandleHttpUpdateNotificationStrategy);
            _httpRouter.AddRouteAuth(HttpMethod.Delete, "ninotification/v{version}/notification-strategies/{id}", HandleHttpDeleteNotificationStrategy);
            // Apply is a POST on one strategy's {id} path with /apply appended; the id comes from
            // the path and the substitution fields come from the body.
            _httpRouter.AddRouteAuth(HttpMethod.Post, "ninotification/v{version}/notification-strategies/{id}/apply", HandleHttpApplyNotificationStrategy);
            _httpRouter.AddRouteAuth(HttpMethod.Get, "ninotification/v{version}/notification-strategies", HandleHttpGetAllNotificationStrategies);
            // Dynamic apply has no {id}: the whole strategy travels in the request body.
            _httpRouter.AddRouteAuth(HttpMethod.Post, "ninotification/v{version}/apply-dynamic-strategy", HandleHttpApplyDynamicNotificationStrategy);
            // Runs only after every callback and route has been registered, so the handler table
            // and the router are complete when Initialize is called.
            Initialize();
        }

        /// <summary>
        /// Returns null on success and an Error otherwise. It builds a Mongo data store from the
        /// Notification section, an AMQP communicator over WorkSubscriber, InstanceSubscriber and
        /// MessageService, and the facade over both. It assigns _notificationFacade only after all
        /// three are built.
        /// </summary>
        protected override Error TrySetConfiguration(List<Skyline.SkylineMessageLibrary.ConfigurationMessages.SectionKeyValues> sections)
        {
            var configuration = ConfigurationManagerService.GetSection(sections, Name);
            // With no Notification section it logs and returns NotificationInvalidConfiguration,
            // and _notificationFacade keeps whatever value it already had.
            if (configuration == null)
            {
                TraceLogger.Error("Notification Configuration missing. Please check Notification.json in Config directory");
                return new Error(NotificationErrorCodes.NotificationInvalidConfiguration);
            }

            // A SkylineException thrown while any of the three objects is built is returned as its
            // Error, and the field is left unchanged. Exceptions of other types are not caught
            // here and go to the caller.
            try
            {
                var notificationDataStore = new MongoNotificationDataStore(configuration, TraceLogger);
                var communicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
                _notificationFacade = new NotificationFacade(notificationDataStore, TraceLogger, communicator);
                // Null is the success result; from this point the handlers have a facade to call.
                return null;
            }
            catch (SkylineException ex)
            {
                return ex.Error;
            }
        }

        /// <summary>
        /// Every bus handler has the same shape. It converts the GenericMessage to its typed
        /// request, calls the facade with that request's own AuthResult, and publishes exactly one
        /// response built from the original request and either the facade's Error or its Result.
        /// </summary>
        private void HandleCreateAddressGroup(GenericMessage message)
        {
            var request = message.ToNotificationCreateAddressGroupRequest();
            var resultTuple = _notificationFacade.CreateAddressGroup(request.AddressGroup, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationCreateAddressGroupResponse(request, resultTuple.Error)
                : new NotificationCreateAddressGroupResponse(request, resultTuple.Result));
        }

        private void HandleGetAddressGroup(GenericMessage message)
        {
            var request = message.ToNotificationGetAddressGroupRequest();
            var resultTuple = _notificationFacade.GetAddressGroup(request.Id, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetAddressGroupResponse(request, resultTuple.Error)
                : new NotificationGetAddressGroupResponse(request, resultTuple.Result));
        }

        private void HandleUpdateAddressGroup(GenericMessage message)
        {
            var request = message.ToNotificationUpdateAddressGroupRequest();
            // Update passes the Updates value alongside each field that can change; the facade
            // decides how they combine.
            var resultTuple = _notificationFacade.UpdateAddressGroup(request.Id, request.Updates, request.DisplayName, request.Properties, request.Fields, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationUpdateAddressGroupResponse(request, resultTuple.Error)
                : new NotificationUpdateAddressGroupResponse(request, resultTuple.Result));
        }

        private void HandleDeleteAddressGroup(GenericMessage message)
        {
            // The request carries a list of Ids, so one message can delete several address groups.
            var request = message.ToNotificationDeleteAddressGroupsRequest();
            var resultTuple = _notificationFacade.DeleteAddressGroups(request.Ids, request.AuthResult);
            // On success the facade reports two sequences, Deleted and NotFound. Both are copied
            // with ToList into the response, so an id that does not exist is reported in NotFound
            // rather than through this error branch.
            PublishResponse(resultTuple.HasError
                ? new NotificationDeleteAddressGroupsResponse(request, resultTuple.Error)
                : new NotificationDeleteAddressGroupsResponse(request, resultTuple.Result.Deleted.ToList(), resultTuple.Result.NotFound.ToList()));
        }

        private void HandleGetAddressGroups(GenericMessage message)
        {
            var request = message.ToNotificationGetAddressGroupsRequest();
            // ToList materialises the facade's sequence before it is stored in the response.
            var resultTuple = _notificationFacade.GetAddressGroups(request.Ids, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetAddressGroupsResponse(request, resultTuple.Error)
                : new NotificationGetAddressGroupsResponse(request, resultTuple.Result.ToList()));
        }

        private void HandleCreateMessageTemplate(GenericMessage message)
        {
            var request = message.ToNotificationCreateMessageTemplateRequest();
            // Template handlers mirror the address-group handlers, with the template model and the
            // template facade calls in their place.
            var resultTuple = _notificationFacade.CreateMessageTemplate(request.MessageTemplate, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationCreateMessageTemplateResponse(request, resultTuple.Error)
                : new NotificationCreateMessageTemplateResponse(request, resultTuple.Result));
        }

        private void HandleGetMessageTemplate(GenericMessage message)
        {
            var request = message.ToNotificationGetMessageTemplateRequest();
            var resultTuple = _notificationFacade.GetMessageTemplate(request.Id, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetMessageTemplateResponse(request, resultTuple.Error)
                : new NotificationGetMessageTemplateResponse(request, resultTuple.Result));
        }

        private void HandleUpdateMessageTemplate(GenericMessage message)
        {
            var request = message.ToNotificationUpdateMessageTemplateRequest();
            var resultTuple = _notificationFacade.UpdateMessageTemplate(request.Id, request.Updates, request.DisplayName, request.Properties, request.Fields, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationUpdateMessageTemplateResponse(request, resultTuple.Error)
                : new NotificationUpdateMessageTemplateResponse(request, resultTuple.Result));
        }

        private void HandleDeleteMessageTemplates(GenericMessage message)
        {
            var request = message.ToNotificationDeleteMessageTemplatesRequest();
            var resultTuple = _notificationFacade.DeleteMessageTemplates(request.Ids, request.AuthResult);
            // As with address groups, the delete response lists Deleted ids and NotFound ids
            // separately.
            PublishResponse(resultTuple.HasError
                ? new NotificationDeleteMessageTemplatesResponse(request, resultTuple.Error)
                : new NotificationDeleteMessageTemplatesResponse(request, resultTuple.Result.Deleted.ToList(), resultTuple.Result.NotFound.ToList()));
        }

        private void HandleGetMessageTemplates(GenericMessage message)
        {
            var request = message.ToNotificationGetMessageTemplatesRequest();
            var resultTuple = _notificationFacade.GetMessageTemplates(request.Ids, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetMessageTemplatesResponse(request, resultTuple.Error)
                : new NotificationGetMessageTemplatesResponse(request, resultTuple.Result.ToList()));
        }

        private void HandleCreateNotificationStrategy(GenericMessage message)
        {
            var request = message.ToNotificationCreateNotificationStrategyRequest();
            // Strategy create takes the NotificationStrategy from the request as it is.
            var resultTuple = _notificationFacade.CreateNotificationStrategy(request.NotificationStrategy, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationCreateNotificationStrategyResponse(request, resultTuple.Error)
                : new NotificationCreateNotificationStrategyResponse(request, resultTuple.Result));
        }

        private void HandleGetNotificationStrategy(GenericMessage message)
        {
            var request = message.ToNotificationGetNotificationStrategyRequest();
            // Strategy reads also forward the request's ExpandNotificationConfigurations flag to
            // the facade.
            var resultTuple = _notificationFacade.GetNotificationStrategy(request.Id, request.ExpandNotificationConfigurations, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetNotificationStrategyResponse(request, resultTuple.Error)
                : new NotificationGetNotificationStrategyResponse(request, resultTuple.Result));
        }

        private void HandleUpdateNotificationStrategy(GenericMessage message)
        {
            var request = message.ToNotificationUpdateNotificationStrategyRequest();
            // Strategy updates add Description and NotificationConfigurations to the fields that
            // the address-group and template updates carry.
            var resultTuple = _notificationFacade.UpdateNotificationStrategy(request.Id, request.Updates, request.DisplayName, request.Description, request.Properties, request.NotificationConfigurations, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationUpdateNotificationStrategyResponse(request, resultTuple.Error)
                : new NotificationUpdateNotificationStrategyResponse(request, resultTuple.Result));
        }

        private void HandleDeleteNotificationStrategies(GenericMessage message)
        {
            var request = message.ToNotificationDeleteNotificationStrategiesRequest();
            var resultTuple = _notificationFacade.DeleteNotificationStrategies(request.Ids, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationDeleteNotificationStrategiesResponse(request, resultTuple.Error)
                : new NotificationDeleteNotificationStrategiesResponse(request, resultTuple.Result.Deleted.ToList(), resultTuple.Result.NotFound.ToList()));
        }

        private void HandleGetNotificationStrategies(GenericMessage message)
        {
            var request = message.ToNotificationGetNotificationStrategiesRequest();
            // The list read uses the same expand flag as the single read and applies it to every
            // strategy in Ids.
            var resultTuple = _notificationFacade.GetNotificationStrategies(request.Ids, request.ExpandNotificationConfigurations, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationGetNotificationStrategiesResponse(request, resultTuple.Error)
                : new NotificationGetNotificationStrategiesResponse(request, resultTuple.Result.ToList()));
        }

        private void HandleApplyNotificationStrategies(GenericMessage message)
        {
            var request = message.ToNotificationApplyNotificationStrategiesRequest();
            // Apply takes the strategy ids together with the substitution fields for their message
            // templates. The response separates Applied ids from NotFound ids, both copied with
            // ToList.
            var resultTuple = _notificationFacade.ApplyNotificationStrategies(request.Ids, request.MessageTemplateSubstitutionFields, request.AuthResult);
            PublishResponse(resultTuple.HasError
                ? new NotificationApplyNotificationStrategiesResponse(request, resultTuple.Error)
                : new NotificationApplyNotificationStrategiesResponse(request, resultTuple.Result.Applied.ToList(), resultTuple.Result.NotFound.ToList()));
        }

        /// <summary>
        /// The router picks a handler by HTTP method and URI template, and the HttpResponse it
        /// returns is published as the reply to the incoming bus message.
        /// </summary>
        private void HandleHttpRequest(GenericMessage generic)
        {
            var httpResponse = _httpRouter.ExecuteRoute(generic.ToHttpRequest());
            PublishResponse(httpResponse);
        }

        /// <summary>
        /// Static because it uses no instance state. It reports the assembly file version and a
        /// version map whose only key, "v1", holds the v1 operations built from the caller's
        /// request privileges.
        /// </summary>
        private static HttpResponse HandleHttpRootGet(HttpRequest request, RouteMatch routeMatch)
        {
            var privileges = HttpUtility.GetRequestPrivileges(request);
            var response = new RootEndpointResponse
            {
                Version = NIAssemblyInfo.FileVersion,
                VersionDictionary = new Dictionary<string, object>()
                    {
                        { "v1", new Http.V1Operations(privileges) },
                    },
            };
            return HttpUtility.CreateHttpResponse(request, response);
        }

        private HttpResponse HandleHttpVersionGet(HttpRequest request, RouteMatch routeMatch)
        {
            // Version 1 is the only one served: ninotification/v2 matches this template but
            // returns 404 with no body.
            if (routeMatch.Version != 1)
            {
                return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
            }

            // Same V1Operations content that the root endpoint nests under "v1", built from the
            // same request privileges.
            var privileges = HttpUtility.GetRequestPrivileges(request);
            var response = new Http.V1Operations(privileges);
            return HttpUtility.CreateHttpResponse(request, response);
        }

        /// <summary>
        /// The route's AddRouteAuth registration carries the check. This handler builds a response
        /// from the request alone, with no body and no explicit status.
        /// </summary>
        private HttpResponse HandleHttpCanWrite(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            return HttpUtility.CreateHttpResponse(request);
        }

        /// <summary>
        /// Deserializes the body into the HTTP model, converts it to the AMQP model for the facade,
        /// and wraps the returned AMQP object back into the HTTP model for the reply. A body that
        /// fails to deserialize is answered with that error and never reaches the facade.
        /// </summary>
        private HttpResponse HandleHttpCreateAddressGroup(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeTuple = HttpUtility.DeserializeRequest<AddressGroup>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var addressGroup = deserializeTuple.Result;
            var resultTuple = _notificationFacade.CreateAddressGroup(addressGroup.ToAmqpAddressGroup(), authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new AddressGroup(resultTuple.Result));
        }

        private HttpResponse HandleHttpUpdateAddressGroup(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            // The id always comes from the {id} path segment; the body supplies only the changes.
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var deserializeTuple = HttpUtility.DeserializeRequest<HttpUpdateAddressGroupRequest>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var updateAddressGroupRequest = deserializeTuple.Result;
            // Same facade call as the bus update, with the id from the path and the remaining
            // arguments from the body.
            var resultTuple = _notificationFacade.UpdateAddressGroup(id, updateAddressGroupRequest.Updates, updateAddressGroupRequest.DisplayName, updateAddressGroupRequest.Properties, updateAddressGroupRequest.Fields, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new AddressGroup(resultTuple.Result));
        }

        /// <summary>
        /// Single reads have two failure paths. A facade error is returned as it is. A null result
        /// with no error becomes a 404 that carries NotificationAddressGroupNotFound and the id, so
        /// GET .../address-groups/abc with a null result replies 404 naming "abc".
        /// </summary>
        private HttpResponse HandleHttpGetAddressGroup(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var resultTuple = _notificationFacade.GetAddressGroup(id, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            var addressGroup = resultTuple.Result;
            return addressGroup != null
                ? HttpUtility.CreateHttpResponse(request, new AddressGroup(addressGroup))
                : HttpUtility.CreateHttpResponse(request, new Error(NotificationErrorCodes.NotificationAddressGroupNotFound, id), HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Reuses the batch delete with a one-element list. If the id comes back in NotFound the
        /// reply is 404, and otherwise it is 204 NoContent; neither reply has a body.
        /// </summary>
        private HttpResponse HandleHttpDeleteAddressGroup(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var resultTuple = _notificationFacade.DeleteAddressGroups(new List<string> { id }, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            return HttpUtility.CreateHttpResponse(request, resultTuple.Result.NotFound.Contains(id) ? HttpStatusCode.NotFound : HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Passes null where the other read takes a list of ids, and converts every item the facade
        /// returns into the HTTP model.
        /// </summary>
        private HttpResponse HandleHttpGetAllAddressGroups(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var resultTuple = _notificationFacade.GetAddressGroups(null, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, resultTuple.Result.Select(t => new AddressGroup(t)).ToList());
        }

        /// <summary>
        /// Template create follows the address-group create path: deserialize, convert with
        /// ToAmqpMessageTemplate, call the facade, and wrap the result.
        /// </summary>
        private HttpResponse HandleHttpCreateMessageTemplate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeTuple = HttpUtility.DeserializeRequest<MessageTemplate>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var messageTemplate = deserializeTuple.Result;
            var resultTuple = _notificationFacade.CreateMessageTemplate(messageTemplate.ToAmqpMessageTemplate(), authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new MessageTemplate(resultTuple.Result));
        }

        /// <summary>
        /// A null template with no error becomes a 404 that carries
        /// NotificationMessageTemplateNotFound and the id.
        /// </summary>
        private HttpResponse HandleHttpGetMessageTemplate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var resultTuple = _notificationFacade.GetMessageTemplate(id, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            var messageTemplate = resultTuple.Result;
            return messageTemplate != null
                ? HttpUtility.CreateHttpResponse(request, new MessageTemplate(messageTemplate))
                : HttpUtility.CreateHttpResponse(request, new Error(NotificationErrorCodes.NotificationMessageTemplateNotFound, id), HttpStatusCode.NotFound);
        }

        /// <summary>
        /// The id comes from the path, and Updates, DisplayName, Properties and Fields come from
        /// the body.
        /// </summary>
        private HttpResponse HandleHttpUpdateMessageTemplate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var deserializeTuple = HttpUtility.DeserializeRequest<HttpUpdateMessageTemplateRequest>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var updateMessageTemplateRequest = deserializeTuple.Result;
            var resultTuple = _notificationFacade.UpdateMessageTemplate(id, updateMessageTemplateRequest.Updates, updateMessageTemplateRequest.DisplayName, updateMessageTemplateRequest.Properties, updateMessageTemplateRequest.Fields, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new MessageTemplate(resultTuple.Result));
        }

        /// <summary>
        /// Same single-id delete as for address groups: 404 when the id is reported NotFound, 204
        /// otherwise, and no body either way.
        /// </summary>
        private HttpResponse HandleHttpDeleteMessageTemplate(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var resultTuple = _notificationFacade.DeleteMessageTemplates(new List<string> { id }, authResult);
            
            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            return HttpUtility.CreateHttpResponse(request, resultTuple.Result.NotFound.Contains(id) ? HttpStatusCode.NotFound : HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Null ids again, with every returned template wrapped in the HTTP model.
        /// </summary>
        private HttpResponse HandleHttpGetAllMessageTemplates(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var resultTuple = _notificationFacade.GetMessageTemplates(null, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, resultTuple.Result.Select(t => new MessageTemplate(t)).ToList());
        }

        /// <summary>
        /// Strategy create deserializes the HTTP strategy and converts it with
        /// ToAmqpNotificationStrategy before the facade sees it.
        /// </summary>
        private HttpResponse HandleHttpCreateNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeTuple = HttpUtility.DeserializeRequest<NotificationStrategy>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var resultTuple = _notificationFacade.CreateNotificationStrategy(deserializeTuple.Result.ToAmqpNotificationStrategy(), authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new NotificationStrategy(resultTuple.Result));
        }

        /// <summary>
        /// A null strategy with no error becomes a 404 that carries
        /// NotificationNotificationStrategyNotFound and the id.
        /// </summary>
        private HttpResponse HandleHttpGetNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            // ConvertBool turns the query parameter named by
            // Http.Constants.ExpandNotificationConfigurations into the flag passed to the facade.
            var expandNotificationConfigurations = HttpUtility.ConvertBool(routeMatch.UriTemplateMatch.QueryParameters[Http.Constants.ExpandNotificationConfigurations]);
            var resultTuple = _notificationFacade.GetNotificationStrategy(id, expandNotificationConfigurations, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            var notificationStrategy = resultTuple.Result;
            return notificationStrategy != null
                ? HttpUtility.CreateHttpResponse(request, new NotificationStrategy(notificationStrategy))
                : HttpUtility.CreateHttpResponse(request, new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id), HttpStatusCode.NotFound);
        }

        private HttpResponse HandleHttpUpdateNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var deserializeTuple = HttpUtility.DeserializeRequest<HttpUpdateNotificationStrategyRequest>(request);

            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var updateNotificationStrategyRequest = deserializeTuple.Result;
            // The null-conditional keeps a missing configurations list as null instead of turning
            // it into an empty list. Each item that is present is converted to its AMQP form.
            var notificationConfigurations = updateNotificationStrategyRequest.NotificationConfigurations?.Select(t => t.ToAmqpNotificationConfiguration()).ToList();
            var resultTuple = _notificationFacade.UpdateNotificationStrategy(id, updateNotificationStrategyRequest.Updates, updateNotificationStrategyRequest.DisplayName, updateNotificationStrategyRequest.Description, updateNotificationStrategyRequest.Properties, notificationConfigurations, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, new NotificationStrategy(resultTuple.Result));
        }

        /// <summary>
        /// Same single-id delete shape: 404 when the id is reported NotFound, 204 otherwise.
        /// </summary>
        private HttpResponse HandleHttpDeleteNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            var resultTuple = _notificationFacade.DeleteNotificationStrategies(new List<string> { id }, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            return HttpUtility.CreateHttpResponse(request, resultTuple.Result.NotFound.Contains(id) ? HttpStatusCode.NotFound : HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Unlike delete, a not-found id here gets a 404 with a
        /// NotificationNotificationStrategyNotFound error body. Success is 204 NoContent.
        /// </summary>
        private HttpResponse HandleHttpApplyNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var id = routeMatch.UriTemplateMatch.BoundVariables[Http.Constants.Id];
            
            var deserializeTuple = HttpUtility.DeserializeRequest<HttpApplyNotificationStrategyRequest>(request);
            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            // ToEnumerable wraps the single path id so that the batch apply call can be reused.
            var resultTuple = _notificationFacade.ApplyNotificationStrategies(id.ToEnumerable(), deserializeTuple.Result.MessageTemplateSubstitutionFields, authResult);

            if (resultTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, resultTuple.Error);
            }

            return resultTuple.Result.NotFound.Contains(id)
                ? HttpUtility.CreateHttpResponse(request, new Error(NotificationErrorCodes.NotificationNotificationStrategyNotFound, id), HttpStatusCode.NotFound)
                : HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// The facade returns a bare Error here instead of a result tuple; null means success and
        /// produces 204, and anything else is sent back as the error.
        /// </summary>
        private HttpResponse HandleHttpApplyDynamicNotificationStrategy(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var deserializeTuple = HttpUtility.DeserializeRequest<HttpApplyDynamicNotificationStrategyRequest>(request);
            if (deserializeTuple.HasError)
            {
                return HttpUtility.CreateHttpResponse(request, deserializeTuple.Error);
            }

            var dynamicNotificationStrategyRequest = deserializeTuple.Result;
            // The strategy comes entirely from the body and is converted to the AMQP model, so no
            // stored strategy is looked up by id.
            var error = _notificationFacade.ApplyNotificationStrategy(dynamicNotificationStrategyRequest.NotificationStrategy.ToAmqpNotificationStrategy(), dynamicNotificationStrategyRequest.MessageTemplateSubstitutionFields, authResult);

            return error == null 
                ? HttpUtility.CreateHttpResponse(request, HttpStatusCode.NoContent) 
                : HttpUtility.CreateHttpResponse(request, error);
        }

        /// <summary>
        /// Reads the same expand flag as the single strategy read and passes null ids, then wraps
        /// each returned strategy in the HTTP model.
        /// </summary>
        private HttpResponse HandleHttpGetAllNotificationStrategies(HttpRequest request, RouteMatch routeMatch, AuthResult authResult)
        {
            var expandNotificationConfigurations = HttpUtility.ConvertBool(routeMatch.UriTemplateMatch.QueryParameters[Http.Constants.ExpandNotificationConfigurations]);
            var resultTuple = _notificationFacade.GetNotificationStrategies(null, expandNotificationConfigurations, authResult);

            return resultTuple.HasError
                ? HttpUtility.CreateHttpResponse(request, resultTuple.Error)
                : HttpUtility.CreateHttpResponse(request, resultTuple.Result.Select(t => new NotificationStrategy(t)).ToList());
        }

        /// <summary>
        /// The flag is set only on a disposing call. base.Dispose runs on every call, whether
        /// disposing is true or false and whether the flag was already set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Exercises the notification service's error paths and update rules end to end, through the shared
 * fixture that drives both the HTTP API and the bus line handler. Each test makes its own groups,
 * templates and strategies with the fixture's helpers. It then checks status codes, error names in
 * the response body, and what later reads return. All tests share one running service in the
 * "service" collection, so they check only records they created themselves or the unknown id.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Notification.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    [Collection("service")]
    public class RuleTests
    {
        /// <summary>
        /// A well-formed id that names no stored record, so lookups answer NotFound (as at 44)
        /// rather than the BadRequest that a malformed id gets.
        /// </summary>
        private const string UnknownId = "6b1f81d38f6df912279dcf97";

        /// <summary>
        /// One instance is shared by every test in the collection, so data written by one test
        /// stays in the store for the others.
        /// </summary>
        private readonly ServiceFixture _service;

        /// <summary>
        /// xUnit passes in the single collection-wide ServiceFixture rather than building one per
        /// test class.
        /// </summary>
        public RuleTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void KeysAreChecked()
        {
            // A missing header and a key the service does not know are both refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Get, "v1/address-groups", apiKey: null).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Get, "v1/can-write", apiKey: "unknown").Status);
            // ReadKey may read, but the POST at 30 and the DELETE at 32 with the same key answer
            // 401 as well.
            Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Get, "v1/message-templates", apiKey: ServiceFixture.ReadKey).Status);
            var refused = _service.Send(HttpMethod.Post, "v1/message-templates", new { interpretingServiceName = "smtp", fields = new { a = "b" } }, ServiceFixture.ReadKey);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
            // CreateGroup uses the admin key, so the group exists and the refusal comes from the
            // key alone.
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Delete, $"v1/address-groups/{_service.CreateGroup()}", apiKey: ServiceFixture.ReadKey).Status);
            // On the bus the key is the second token of the line; "-" is not a known key, and the
            // refusal comes back as an error object in the body instead of an HTTP status.
            Assert.Equal("Unauthorized", (string)_service.Bus("NotificationGetAddressGroupsRequest", new { }, "-").Body["error"]["name"]);
        }

        [Fact]
        public void IdsAreValidated()
        {
            // "abc" is malformed, so it gets 400 with the name NotificationInvalidId, while the
            // well-formed UnknownId gets 404 at 44 and 45.
            var invalid = _service.Send(HttpMethod.Get, "v1/notification-strategies/abc");
            Assert.Equal(HttpStatusCode.BadRequest, invalid.Status);
            Assert.Equal("NotificationInvalidId", (string)invalid.Body["name"]);
            // An empty id has its own error name, separate from the malformed case.
            Assert.Equal("NotificationEmptyId", (string)_service.Bus("NotificationGetMessageTemplateRequest", new { id = "" }).Body["error"]["name"]);
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Delete, "v1/message-templates/abc").Status);
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Get, $"v1/message-templates/{UnknownId}").Status);
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Delete, $"v1/notification-strategies/{UnknownId}").Status);

            var group = _service.CreateGroup();
            // A bulk delete with one real and one unknown id does not fail; it splits the input
            // into deleted and notFound lists, here with one entry each.
            var deleted = _service.Bus("NotificationDeleteAddressGroupsRequest", new { ids = new[] { group, UnknownId } }).Body;
            Assert.Equal(group, (string)deleted["deleted"].Single());
            Assert.Equal(UnknownId, (string)deleted["notFound"].Single());
        }

        [Fact]
        public void StrategyConfigurationsMustNameAGroupAndTemplateOfOneService()
        {
            // Both use the fixture defaults, so group and template belong to the same interpreting
            // service.
            var group = _service.CreateGroup();
            var template = _service.CreateTemplate();

            // Each half of a configuration is looked up separately, and the error name says which
            // reference is unknown.
            Assert.Equal("NotificationAddressGroupNotFound", (string)_service.CreateStrategy((UnknownId, template)).Body["name"]);
            Assert.Equal("NotificationMessageTemplateNotFound", (string)_service.CreateStrategy((group, UnknownId)).Body["name"]);
            // An empty template id counts as missing, not as unknown.
            Assert.Equal("NotificationMissingMessageTemplateId", (string)_service.CreateStrategy((group, "")).Body["name"]);
            // A raw string is sent verbatim by Send, which lets the configuration leave out
            // messageTemplateId entirely; that also answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Post, "v1/notification-strategies", "{\"notificationConfigurations\":[{\"addressGroupId\":\"" + group + "\"}]}").Status);

            var otherTemplate = _service.CreateTemplate(service: ServiceFixture.OtherService);
            // The group names the default service and the template names OtherService, and that
            // pairing is refused.
            Assert.Equal("NotificationIncompatibleAddressGroupAndMessageTemplate", (string)_service.CreateStrategy((group, otherTemplate)).Body["name"]);
            // Even for an unknown strategy id the incompatible pair answers 400, not the 404 that
            // DELETE of the same id gets at 45.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Send(HttpMethod.Put, $"v1/notification-strategies/{UnknownId}", new { notificationConfigurations = new[] { new { addressGroupId = group, messageTemplateId = otherTemplate } } }).Status);
        }

        [Fact]
        public void TheInterpretingServiceMustAnswerAndAccept()
        {
            // "nobody" is not a subscribed interpreting service, so no reply comes and the service
            // answers 503 with NotificationInterpretingServiceDidNotRespond.
            var unanswered = _service.Send(HttpMethod.Post, "v1/address-groups", new { interpretingServiceName = "nobody", fields = new { to = new[] { "a@example.com" } } });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, unanswered.Status);
            Assert.Equal("NotificationInterpretingServiceDidNotRespond", (string)unanswered.Body["name"]);
            // An inline group in a dynamic strategy goes to the same unanswered service, and the
            // apply request fails with 503 as well.
            var inline = new { interpretingServiceName = "nobody", fields = new { to = new[] { "a@example.com" } } };
            var configuration = new { addressGroup = inline, messageTemplateId = _service.CreateTemplate() };
            var unsent = _service.Send(HttpMethod.Post, "v1/apply-dynamic-strategy", new { messageTemplateSubstitutionFields = new { }, notificationStrategy = new { notificationConfigurations = new[] { configuration } } });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, unsent.Status);

            var group = _service.CreateGroup();
            // Here the interpreting service answers but rejects a blank address, which gives 400.
            var refused = _service.Send(HttpMethod.Put, $"v1/address-groups/{group}", new { fields = new { to = new[] { " " } } });
            Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
            // The refused update left the fields as CreateGroup stored them.
            Assert.Equal("ops@example.com", (string)_service.Send(HttpMethod.Get, $"v1/address-groups/{group}").Body["fields"]["to"][0]);
        }

        [Fact]
        public void UpdatesLeaveUnflaggedFieldsAsTheyWere()
        {
            // Every field is set at creation so that the partial updates below can show which ones
            // survive.
            var group = (string)_service.Send(HttpMethod.Post, "v1/address-groups", new { interpretingServiceName = "smtp", displayName = "g", properties = new { p = "1" }, fields = new { to = new[] { "a@example.com" } } }).Body["id"];
            // The PUT carries only properties; displayName and fields come back unchanged.
            var updatedGroup = _service.Send(HttpMethod.Put, $"v1/address-groups/{group}", new { properties = new { p = "2" } }).Body;
            Assert.Equal("g", (string)updatedGroup["displayName"]);
            Assert.Equal("a@example.com", (string)updatedGroup["fields"]["to"][0]);

            var template = (string)_service.Send(HttpMethod.Post, "v1/message-templates", new { interpretingServiceName = "smtp", displayName = "t", fields = new { s = "x" } }).Body["id"];
            // Renaming a template keeps its fields.
            var updatedTemplate = _service.Send(HttpMethod.Put, $"v1/message-templates/{template}", new { displayName = "t2" }).Body;
            Assert.Equal("x", (string)updatedTemplate["fields"]["s"]);

            var strategy = (string)_service.CreateStrategy((group, template)).Body["id"];
            // Renaming a strategy keeps its configurations, and the read at 101 shows that the
            // properties change from 90 was stored.
            var updatedStrategy = _service.Send(HttpMethod.Put, $"v1/notification-strategies/{strategy}", new { displayName = "s2" }).Body;
            Assert.Equal(group, (string)updatedStrategy["notificationConfigurations"].Single()["addressGroupId"]);
            Assert.Equal("2", (string)_service.Send(HttpMethod.Get, $"v1/address-groups/{group}").Body["properties"]["p"]);
        }

        [Fact]
        public void UpdatingAStrategyMovesItsReferences()
        {
            var oldGroup = _service.CreateGroup();
            var newGroup = _service.CreateGroup();
            var template = _service.CreateTemplate();
            var strategy = (string)_service.CreateStrategy((oldGroup, template)).Body["id"];

            // The configuration list is replaced as a whole, swapping oldGroup for newGroup and
            // keeping the same template.
            var updated = _service.Send(HttpMethod.Put, $"v1/notification-strategies/{strategy}", new { notificationConfigurations = new[] { new { addressGroupId = newGroup, messageTemplateId = template } } });
            Assert.Equal(newGroup, (string)updated.Body["notificationConfigurations"].Single()["addressGroupId"]);
            // The back-reference moves: oldGroup lists no strategies and newGroup lists this one.
            Assert.Empty(_service.Send(HttpMethod.Get, $"v1/address-groups/{oldGroup}").Body["referencingNotificationStrategies"]);
            Assert.Equal(strategy, (string)_service.Send(HttpMethod.Get, $"v1/address-groups/{newGroup}").Body["referencingNotificationStrategies"].Single());
            // The template was in both the old and the new list and is still referenced exactly
            // once.
            Assert.Equal(strategy, (string)_service.Send(HttpMethod.Get, $"v1/message-templates/{template}").Body["referencingNotificationStrategies"].Single());
        }

        [Fact]
        public void DeletingAGroupOrTemplateDropsTheConfigurationsThatUsedIt()
        {
            var (firstGroup, firstTemplate) = (_service.CreateGroup(), _service.CreateTemplate());
            var (secondGroup, secondTemplate) = (_service.CreateGroup(), _service.CreateTemplate());
            // Two independent configurations, so that deleting one reference can be seen to leave
            // the other intact.
            var strategy = (string)_service.CreateStrategy((firstGroup, firstTemplate), (secondGroup, secondTemplate)).Body["id"];

            // A referenced group can still be deleted; the strategy survives with only the
            // configuration that did not use it.
            _service.Send(HttpMethod.Delete, $"v1/address-groups/{firstGroup}");
            var configurations = _service.Send(HttpMethod.Get, $"v1/notification-strategies/{strategy}").Body["notificationConfigurations"];
            Assert.Equal(secondGroup, (string)configurations.Single()["addressGroupId"]);

            // Deleting the template of the remaining configuration leaves the strategy with an
            // empty list, even when it is read with expandNotificationConfigurations=true.
            _service.Send(HttpMethod.Delete, $"v1/message-templates/{secondTemplate}");
            Assert.Empty(_service.Send(HttpMethod.Get, $"v1/notification-strategies/{strategy}?expandNotificationConfigurations=true").Body["notificationConfigurations"]);
        }

        [Fact]
        public void PropertyKeysMongoDbCannotStoreRoundTrip()
        {
            // The keys have a dot, a leading dollar sign, and a text that looks like an already
            // percent-escaped dot. MongoDB restricts the first two in field names, and the third
            // would collide with a naive escape.
            var properties = new System.Collections.Generic.Dictionary<string, string> { ["a.b"] = "1", ["$c"] = "2", ["d%2E"] = "3" };
            var group = (string)_service.Send(HttpMethod.Post, "v1/address-groups", new { interpretingServiceName = "smtp", properties, fields = new { to = new[] { "a@example.com" } } }).Body["id"];
            var read = _service.Send(HttpMethod.Get, $"v1/address-groups/{group}").Body["properties"];
            // Dictionary equality ignores key order, so only the same keys with the same values
            // pass.
            Assert.Equal(properties, read.ToObject<System.Collections.Generic.Dictionary<string, string>>());
        }
    }
}

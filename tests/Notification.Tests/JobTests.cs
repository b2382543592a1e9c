/*
 * Runs the notification service end to end through a shared ServiceFixture: the HTTP routes for
 * address groups, message templates and notification strategies, both apply routes, API discovery,
 * and the same operations sent as message-bus requests. Every test in the "service" collection
 * shares one running service and its store, so each test creates its own records, finds them by
 * the ids it got back, and checks lists with Contains or Single on its own id rather than with
 * counts. The apply tests check delivery by searching the fixture's captured Output for the sent
 * message text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Notification.Tests
{
    /// <summary>
    /// One test a job, each through the service as the host starts it.
    /// </summary>
    [Collection("service")]
    public class JobTests
    {
        /// <summary>
        /// Shared by every test in the "service" collection, so records and Output left by one test
        /// are still there in the next.
        /// </summary>
        private readonly ServiceFixture _service;

        public JobTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void StartConnectsToTheDatabaseAndRefusesAMissingSection()
        {
            // The fixture's own service must answer first, so the second host below starts against
            // a database already in use.
            Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Get, "v1/address-groups").Status);
            // A second host on the same config directory and a new free port; the unsignalled
            // event and TextWriter.Null keep it quiet, and the using block disposes it.
            using (var again = new ServiceHost("-notification", _service.ConfigDirectory, ServiceFixture.FreePort(), new ManualResetEvent(false), TextWriter.Null))
            {
                // A bus line is the message type, a key and a JSON body; the doubled braces in the
                // interpolated string send a literal {}. A reply that starts with a result array
                // shows this host also reached the store.
                Assert.StartsWith("NotificationGetAddressGroupsResponse {\"result\":[", again.HandleLine($"NotificationGetAddressGroupsRequest {ServiceFixture.ReadKey} {{}}"));
            }

            var configDirectory = Directory.CreateTempSubdirectory().FullName;
            // The only settings here sit under a section named Other, so Main gets no section for
            // this service and is expected to return 1.
            File.WriteAllText(Path.Combine(configDirectory, "Other.json"), "{ \"Other\": { \"Mongo.Port\": \"1\" } }");
            Assert.Equal(1, Host.Program.Main(new[] { "-notification", "--config", configDirectory, "--http-port", "1" }));
        }

        [Fact]
        public void AddressGroupsOverHttp()
        {
            // The address is sent with spaces around it on purpose.
            var created = _service.Send(HttpMethod.Post, "v1/address-groups", new { interpretingServiceName = "smtp", displayName = "ops", fields = new { to = new[] { " a@example.com " } } });
            Assert.Equal(HttpStatusCode.OK, created.Status);
            var id = (string)created.Body["id"];
            Assert.Equal("a@example.com", (string)created.Body["fields"]["to"][0]);

            Assert.Equal("ops", (string)_service.Send(HttpMethod.Get, $"v1/address-groups/{id}").Body["displayName"]);
            // The PUT body holds only displayName, and the response carries the updated value.
            Assert.Equal("ops2", (string)_service.Send(HttpMethod.Put, $"v1/address-groups/{id}", new { displayName = "ops2" }).Body["displayName"]);
            // Contains rather than an exact list, since other tests add groups to the same store.
            Assert.Contains(_service.Send(HttpMethod.Get, "v1/address-groups").Body, t => (string)t["id"] == id);
            // Deletion answers 204 No Content, and the GET after it must give 404 for the same id.
            Assert.Equal(HttpStatusCode.NoContent, _service.Send(HttpMethod.Delete, $"v1/address-groups/{id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Get, $"v1/address-groups/{id}").Status);
        }

        [Fact]
        public void MessageTemplatesOverHttp()
        {
            var created = _service.Send(HttpMethod.Post, "v1/message-templates", new { interpretingServiceName = "smtp", displayName = "t", fields = new { subject = "Hi" } });
            Assert.Equal(HttpStatusCode.OK, created.Status);
            var id = (string)created.Body["id"];

            Assert.Equal("Hi", (string)_service.Send(HttpMethod.Get, $"v1/message-templates/{id}").Body["fields"]["subject"]);
            // The PUT replaces the subject, and the response already carries the new value.
            Assert.Equal("Bye", (string)_service.Send(HttpMethod.Put, $"v1/message-templates/{id}", new { fields = new { subject = "Bye" } }).Body["fields"]["subject"]);
            Assert.Contains(_service.Send(HttpMethod.Get, "v1/message-templates").Body, t => (string)t["id"] == id);
            Assert.Equal(HttpStatusCode.NoContent, _service.Send(HttpMethod.Delete, $"v1/message-templates/{id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Get, $"v1/message-templates/{id}").Status);
        }

        [Fact]
        public void NotificationStrategiesOverHttp()
        {
            var group = _service.CreateGroup();
            var template = _service.CreateTemplate();
            // The group and template ids go in as one tuple, and the test reads the first
            // configuration back below.
            var created = _service.CreateStrategy((group, template));
            Assert.Equal(HttpStatusCode.OK, created.Status);
            var id = (string)created.Body["id"];

            // Without the expand flag, the configuration's addressGroup comes back as JSON null.
            var plain = _service.Send(HttpMethod.Get, $"v1/notification-strategies/{id}").Body["notificationConfigurations"][0];
            Assert.Equal(JTokenType.Null, plain["addressGroup"].Type);
            // With expandNotificationConfigurations=true, the same configuration carries the
            // referenced group and template objects, matched here by id.
            var expanded = _service.Send(HttpMethod.Get, $"v1/notification-strategies/{id}?expandNotificationConfigurations=true").Body["notificationConfigurations"][0];
            Assert.Equal(group, (string)expanded["addressGroup"]["id"]);
            Assert.Equal(template, (string)expanded["messageTemplate"]["id"]);
            // Single fails if the id is missing from the expanded list or appears more than once.
            var listed = _service.Send(HttpMethod.Get, "v1/notification-strategies?expandNotificationConfigurations=true").Body.Single(t => (string)t["id"] == id);
            Assert.Equal(group, (string)listed["notificationConfigurations"][0]["addressGroup"]["id"]);
            // The list without the flag leaves addressGroup null, just as the single GET does.
            Assert.Contains(_service.Send(HttpMethod.Get, "v1/notification-strategies").Body, t => (string)t["id"] == id && t["notificationConfigurations"][0]["addressGroup"].Type == JTokenType.Null);

            Assert.Equal("new", (string)_service.Send(HttpMethod.Put, $"v1/notification-strategies/{id}", new { description = "new" }).Body["description"]);
            Assert.Equal(HttpStatusCode.NoContent, _service.Send(HttpMethod.Delete, $"v1/notification-strategies/{id}").Status);
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Get, $"v1/notification-strategies/{id}").Status);
            // After the strategy is deleted, the test expects the group to list no referencing
            // strategies.
            Assert.Empty(_service.Send(HttpMethod.Get, $"v1/address-groups/{group}").Body["referencingNotificationStrategies"]);
        }

        [Fact]
        public void ApplyAStoredStrategyOverHttp()
        {
            // A fresh Guid makes the expected subject unique in the shared Output.
            var name = Guid.NewGuid().ToString();
            // {{name}} is filled from the request, while {{unknown}} has no field and should stay
            // as written.
            var template = _service.CreateTemplate(subject: "Hello {{name}}, {{unknown}}");
            var id = (string)_service.CreateStrategy((_service.CreateGroup(), template)).Body["id"];

            var applied = _service.Send(HttpMethod.Post, $"v1/notification-strategies/{id}/apply", new { messageTemplateSubstitutionFields = new { name } });
            Assert.Equal(HttpStatusCode.NoContent, applied.Status);
            // The same request made with the read key is refused with 401, so applying needs write
            // access.
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Post, $"v1/notification-strategies/{id}/apply", new { messageTemplateSubstitutionFields = new { name } }, ServiceFixture.ReadKey).Status);
            Assert.Contains($"sent {{\"addressFields\":{{\"to\":[\"ops@example.com\"]}},\"messageFields\":{{\"subject\":\"Hello {name}, {{{{unknown}}}}\"}}}}", _service.Output);

            // A well-formed 24-hex-character id that no strategy has gives 404, with the error
            // name in the body.
            var missing = _service.Send(HttpMethod.Post, "v1/notification-strategies/6b1f81d38f6df912279dcf99/apply", new { messageTemplateSubstitutionFields = new { name } });
            Assert.Equal(HttpStatusCode.NotFound, missing.Status);
            Assert.Equal("NotificationNotificationStrategyNotFound", (string)missing.Body["name"]);
        }

        [Fact]
        public void ApplyADynamicStrategyOverHttp()
        {
            var name = Guid.NewGuid().ToString();
            var group = _service.CreateGroup(address: "stored@example.com");
            var template = _service.CreateTemplate(subject: "Stored {{name}}");
            // Two configurations in one request: the first points to stored records by id, and the
            // second carries its group and template inline.
            var strategy = new
            {
                notificationConfigurations = new object[]
                {
                    new { addressGroupId = group, messageTemplateId = template },
                    new
                    {
                        addressGroup = new { interpretingServiceName = "smtp", fields = new { to = new[] { "inline@example.com" } } },
                        messageTemplate = new { interpretingServiceName = "smtp", fields = new { subject = "Inline {{name}}" } }
                    }
                }
            };

            var applied = _service.Send(HttpMethod.Post, "v1/apply-dynamic-strategy", new { messageTemplateSubstitutionFields = new { name }, notificationStrategy = strategy });
            Assert.Equal(HttpStatusCode.NoContent, applied.Status);
            // The stored configuration is expected to send to the stored address, with its stored
            // subject filled in.
            Assert.Contains($"\"to\":[\"stored@example.com\"]}},\"messageFields\":{{\"subject\":\"Stored {name}\"", _service.Output);
            // The inline configuration is sent as well, with its own address and subject, so both
            // configurations are applied.
            Assert.Contains($"\"to\":[\"inline@example.com\"]}},\"messageFields\":{{\"subject\":\"Inline {name}\"", _service.Output);
        }

        [Fact]
        public void ApiDiscovery()
        {
            // The empty path is the service root, which lists each API version and its operations.
            var root = _service.Send(HttpMethod.Get, "");
            Assert.Equal(HttpStatusCode.OK, root.Status);
            Assert.True((bool)root.Body["versionDictionary"]["v1"]["operations"]["writeAddressGroups"]["available"]);
            // The v1 document gives each operation a version number; readNotificationStrategies is
            // expected at 1.
            Assert.Equal(1, (int)_service.Send(HttpMethod.Get, "v1").Body["operations"]["readNotificationStrategies"]["version"]);
            Assert.Equal(HttpStatusCode.OK, _service.Send(HttpMethod.Get, "v1/can-write").Status);
            // Only v1 exists, so v2 gives 404.
            Assert.Equal(HttpStatusCode.NotFound, _service.Send(HttpMethod.Get, "v2").Status);
        }

        [Fact]
        public void ManagementOverTheBus()
        {
            // Bus sends one request of the named type and returns the response type and body; a
            // created record sits under result.
            var group = _service.Bus("NotificationCreateAddressGroupRequest", new { addressGroup = new { interpretingServiceName = "smtp", fields = new { to = new[] { "bus@example.com" } } } });
            Assert.Equal("NotificationCreateAddressGroupResponse", group.Type);
            var groupId = (string)group.Body["result"]["id"];
            var template = _service.Bus("NotificationCreateMessageTemplateRequest", new { messageTemplate = new { interpretingServiceName = "smtp", fields = new { subject = "Bus" } } });
            var templateId = (string)template.Body["result"]["id"];
            // The strategy references the group and template just created over the bus.
            var configurations = new[] { new { addressGroupId = groupId, messageTemplateId = templateId } };
            var strategy = _service.Bus("NotificationCreateNotificationStrategyRequest", new { notificationStrategy = new { notificationConfigurations = configurations } });
            var strategyId = (string)strategy.Body["result"]["id"];

            Assert.Equal(groupId, (string)_service.Bus("NotificationGetAddressGroupRequest", new { id = groupId }).Body["result"]["id"]);
            Assert.Equal(templateId, (string)_service.Bus("NotificationGetMessageTemplateRequest", new { id = templateId }).Body["result"]["id"]);
            Assert.Equal(groupId, (string)_service.Bus("NotificationGetNotificationStrategyRequest", new { id = strategyId, expandNotificationConfigurations = true }).Body["result"]["notificationConfigurations"][0]["addressGroup"]["id"]);
            // Update requests name the fields to change in updates, here DisplayName, next to the
            // new value.
            Assert.Equal("g", (string)_service.Bus("NotificationUpdateAddressGroupRequest", new { id = groupId, updates = "DisplayName", displayName = "g" }).Body["result"]["displayName"]);
            Assert.Equal("t", (string)_service.Bus("NotificationUpdateMessageTemplateRequest", new { id = templateId, updates = "DisplayName", displayName = "t" }).Body["result"]["displayName"]);
            Assert.Equal("d", (string)_service.Bus("NotificationUpdateNotificationStrategyRequest", new { id = strategyId, updates = "Description", description = "d" }).Body["result"]["description"]);
            // Each list request is filtered to one id, so exactly one record is expected back.
            Assert.Single(_service.Bus("NotificationGetAddressGroupsRequest", new { ids = new[] { groupId } }).Body["result"]);
            Assert.Single(_service.Bus("NotificationGetMessageTemplatesRequest", new { ids = new[] { templateId } }).Body["result"]);
            Assert.Single(_service.Bus("NotificationGetNotificationStrategiesRequest", new { ids = new[] { strategyId } }).Body["result"]);

            // Delete responses list the removed ids under deleted. The strategy goes first, then
            // the template and the group it referenced.
            Assert.Equal(strategyId, (string)_service.Bus("NotificationDeleteNotificationStrategiesRequest", new { ids = new[] { strategyId } }).Body["deleted"][0]);
            Assert.Equal(templateId, (string)_service.Bus("NotificationDeleteMessageTemplatesRequest", new { ids = new[] { templateId } }).Body["deleted"][0]);
            Assert.Equal(groupId, (string)_service.Bus("NotificationDeleteAddressGroupsRequest", new { ids = new[] { groupId } }).Body["deleted"][0]);
        }

        [Fact]
        public void ApplyOverTheBus()
        {
            var name = Guid.NewGuid().ToString();
            var id = (string)_service.CreateStrategy((_service.CreateGroup(), _service.CreateTemplate())).Body["id"];
            // An id no strategy has, used to check the notFound half of the response.
            const string unknown = "6b1f81d38f6df912279dcf98";

            // Both ids go in one request, and the response splits them: applied holds the stored
            // strategy and notFound holds the unknown id.
            var applied = _service.Bus("NotificationApplyNotificationStrategiesRequest", new { ids = new[] { id, unknown }, messageTemplateSubstitutionFields = new { name } });
            Assert.Equal("NotificationApplyNotificationStrategiesResponse", applied.Type);
            Assert.Equal(id, (string)applied.Body["applied"].Single());
            Assert.Equal(unknown, (string)applied.Body["notFound"].Single());
            // The default template is expected to carry a {{name}} placeholder, so the Guid shows
            // up in the sent subject.
            Assert.Contains($"\"subject\":\"Hello {name}\"", _service.Output);
        }
    }
}

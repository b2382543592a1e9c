/*
 * Starts one MongoStandIn on a free port and one ServiceHost for the whole "service" collection,
 * and lets tests call the host over HTTP or as bus lines. The constructor copies the shipped
 * Notification.json into a new temp folder with Mongo.Port rewritten, so the database must be
 * listening before the host is built. Send and Bus return parsed replies. CreateGroup,
 * CreateTemplate and CreateStrategy build on Send with the admin key. Dispose stops the host
 * before the database.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Host;
using MongoServer;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Notification.Tests
{
    /// <summary>
    /// The MongoDB stand-in on a free port and the service started by the host's own start code, with a config
    /// folder pointing at that port.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Send puts these in the x-api-key header and Bus puts them in the second token of the
        /// line; AdminKey is the default for both.
        /// </summary>
        public const string AdminKey = "notification-admin-key";
        public const string ReadKey = "notification-read-key";

        /// <summary>
        /// A second interpreting stand-in, so that a group and a template can name different services.
        /// </summary>
        public const string OtherService = "sms";

        private readonly MongoStandIn _mongo;
        private readonly ServiceHost _host;
        /// <summary>
        /// Collects the host's output; it is handed over through TextWriter.Synchronized at 188, so
        /// writes from several threads do not interleave.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();

        public ServiceFixture()
        {
            var configuration = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "Notification.json")));
            var section = configuration["Notification"];
            // Port 0 is passed and the real port is read back from _mongo.Port; the credentials
            // come from the same config that the service will read.
            _mongo = new MongoStandIn(0, (string)section["Mongo.User"], (string)section["Mongo.Password"]);
            // Only the port changes in the copied config; everything else stays as shipped.
            section["Mongo.Port"] = _mongo.Port.ToString();
            // A new folder per fixture, so the shipped config file is never overwritten.
            ConfigDirectory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(ConfigDirectory, "Notification.json"), configuration.ToString());

            var httpPort = FreePort();
            _host = new ServiceHost("-notification", ConfigDirectory, httpPort, new ManualResetEvent(false), TextWriter.Synchronized(_output));
            // Subscribes a second interpreting service under OtherService on the current bus; its
            // writer is TextWriter.Null, so nothing it prints reaches Output.
            MessageService.Current.Subscribe(InterpretingService.Create(OtherService, MessageService.Current, TextWriter.Null));
            // The trailing slash matters: relative paths such as "v1/address-groups" then resolve
            // under ninotification/ instead of replacing that segment.
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/ninotification/") };
        }

        public HttpClient Http { get; }

        public string ConfigDirectory { get; }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the listener is stopped so the host can
        /// bind the same number.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// What the interpreting stand-in printed so far.
        /// </summary>
        public string Output => _output.ToString();

        public (HttpStatusCode Status, JToken Body) Send(HttpMethod method, string path, object body = null, string apiKey = AdminKey)
        {
            var request = new HttpRequestMessage(method, path);
            // A null key sends no header at all, which KeysAreChecked uses for the missing-key
            // case.
            if (apiKey != null)
            {
                request.Headers.Add("x-api-key", apiKey);
            }

            if (body != null)
            {
                // A string body is sent verbatim, so tests can send partial JSON. Any other object
                // is serialized, and anonymous property names become JSON names as written.
                request.Content = new StringContent(body is string text ? text : JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }

            var response = Http.Send(request);
            var content = response.Content.ReadAsStringAsync().Result;
            // An empty reply body gives a null Body rather than a parse error.
            return (response.StatusCode, content.Length == 0 ? null : JToken.Parse(content));
        }

        /// <summary>
        /// One bus message as typed on stdin; returns the response type and its body.
        /// </summary>
        public (string Type, JObject Body) Bus(string messageType, object body, string apiKey = AdminKey)
        {
            // The line is type, key and one-line JSON separated by spaces, for example
            // "NotificationGetAddressGroupsRequest - {}" at 33. The reply is split only at its
            // first space, so spaces inside the JSON stay intact.
            var reply = _host.HandleLine($"{messageType} {apiKey} {JToken.FromObject(body).ToString(Newtonsoft.Json.Formatting.None)}").Split(' ', 2);
            return (reply[0], JObject.Parse(reply[1]));
        }

        /// <summary>
        /// Returns only the new id taken from the response body; the defaults give an smtp group
        /// with one address.
        /// </summary>
        public string CreateGroup(string service = "smtp", string address = "ops@example.com")
            => (string)Send(HttpMethod.Post, "v1/address-groups", new { interpretingServiceName = service, fields = new { to = new[] { address } } }).Body["id"];

        public string CreateTemplate(string service = "smtp", string subject = "Hello {{name}}")
            => (string)Send(HttpMethod.Post, "v1/message-templates", new { interpretingServiceName = service, fields = new { subject } }).Body["id"];

        /// <summary>
        /// Each tuple becomes one configuration, in the order given, and the whole response is
        /// returned so tests can read error names.
        /// </summary>
        public (HttpStatusCode Status, JToken Body) CreateStrategy(params (string Group, string Template)[] configurations)
            => Send(HttpMethod.Post, "v1/notification-strategies", new
            {
                displayName = "strategy",
                notificationConfigurations = Array.ConvertAll(configurations, t => new { addressGroupId = t.Group, messageTemplateId = t.Template })
            });

        public void Dispose()
        {
            // The host is stopped first because it is connected to the database.
            _host.Dispose();
            _mongo.Dispose();
        }
    }

    /// <summary>
    /// Every class marked [Collection("service")] gets this one fixture instance, and xUnit does
    /// not run tests of the same collection in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}

// Stand-in for the service host: composes a plug-in through MEF, hands it its configuration and brings it work
// from HTTP on 127.0.0.1 and from bus message lines.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json.Linq;

namespace Host
{
    public sealed class ServiceHost : IDisposable
    {
        private readonly CompositionContainer _container;
        private readonly HttpListener _listener = new HttpListener();
        private readonly MessageService _bus;
        private readonly ManagedServiceBase _service;

        /// <summary>
        /// Reads every section of the JSON files in the config folder, starts the interpreting stand-in, composes
        /// the service whose Option metadata is the given option (its Initialize configures it) and serves HTTP.
        /// </summary>
        public ServiceHost(string option, string configDirectory, int httpPort, ManualResetEvent shutdownEvent, TextWriter output)
        {
            var sections = Directory.GetFiles(configDirectory, "*.json")
                .SelectMany(t => JObject.Parse(File.ReadAllText(t)).Properties())
                .Select(t => new SectionKeyValues { Section = t.Name, KeyValues = t.Value.ToObject<Dictionary<string, string>>() })
                .ToList();
            MessageService.Current = _bus = new MessageService(sections);
            _bus.Subscribe(InterpretingService.Create("smtp", _bus, output));

            _container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.Skyline.*.dll"));
            _container.ComposeExportedValue(shutdownEvent);
            var export = _container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(t => t.Metadata.TryGetValue("Option", out var value) && Equals(value, option))
                ?? throw new ArgumentException($"No service takes the option {option}");
            _service = export.Value;

            _listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            _listener.Start();
            _ = ServeHttpAsync();
        }

        /// <summary>
        /// One bus message line, "MessageType apiKey {json body}"; returns "ResponseType {json}".
        /// </summary>
        public string HandleLine(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var message = new GenericMessage { MessageType = parts[0], Body = parts.Length > 2 ? parts[2] : "{}" };
            if (parts.Length > 1)
            {
                message.Headers[ApiKeyAuthHandler.ApiKeyHeader] = parts[1];
            }

            var reply = _bus.Request(message);
            return reply == null ? $"no response to {parts[0]}" : $"{reply.MessageType} {reply.Body}";
        }

        private async Task ServeHttpAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Forward(context));
            }
        }

        /// <summary>
        /// Forwards the request as an HttpRequest message and writes back the HttpResponse.
        /// </summary>
        private void Forward(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var headers = context.Request.Headers.AllKeys.ToDictionary(t => t.ToLowerInvariant(), t => context.Request.Headers[t]);
            var request = new HttpRequest
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.Url.AbsolutePath,
                Query = context.Request.Url.Query,
                Headers = headers,
                Body = reader.ReadToEnd()
            };
            var message = request.ToGenericMessage();
            message.Headers = headers;

            var response = _bus.Request(message)?.To<HttpResponse>();
            context.Response.StatusCode = response?.StatusCode ?? (int)HttpStatusCode.ServiceUnavailable;
            foreach (var header in response?.Headers ?? new Dictionary<string, string>())
            {
                context.Response.Headers[header.Key] = header.Value;
            }

            var body = Encoding.UTF8.GetBytes(response?.Body ?? string.Empty);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
            _service.Dispose();
            _container.Dispose();
        }
    }
}

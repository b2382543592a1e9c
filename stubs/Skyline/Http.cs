// Stand-in for the host framework's HTTP helpers: routing of forwarded HTTP requests and JSON responses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public enum HttpMethod
    {
        Get,
        Post,
        Put,
        Delete
    }

    public class UriTemplateMatch
    {
        public NameValueCollection BoundVariables { get; } = new NameValueCollection();

        public NameValueCollection QueryParameters { get; set; } = new NameValueCollection();
    }

    public class RouteMatch
    {
        public int Version { get; set; }

        public UriTemplateMatch UriTemplateMatch { get; } = new UriTemplateMatch();
    }

    /// <summary>
    /// Routes an HTTP request to the handler of the first template that matches its method and path.
    /// "{name}" binds one segment; "v{version}" matches v1 up to the highest version.
    /// </summary>
    public class HttpRouter
    {
        private readonly List<(HttpMethod Method, string[] Segments, Func<HttpRequest, RouteMatch, HttpResponse> Handler)> _routes = new List<(HttpMethod, string[], Func<HttpRequest, RouteMatch, HttpResponse>)>();
        private readonly ITraceLogger _logger;
        private readonly int _highestVersion;

        public HttpRouter(ITraceLogger logger, int highestVersion)
        {
            _logger = logger;
            _highestVersion = highestVersion;
        }

        public void AddRoute(HttpMethod method, string template, Func<HttpRequest, RouteMatch, HttpResponse> handler)
            => _routes.Add((method, template.Split('/'), handler));

        /// <summary>
        /// A request whose authentication did not succeed gets 401 before the handler runs.
        /// </summary>
        public void AddRouteAuth(HttpMethod method, string template, Func<HttpRequest, RouteMatch, AuthResult, HttpResponse> handler)
            => AddRoute(method, template, (request, match) => request.AuthResult?.Status == AuthStatus.Success
                ? handler(request, match, request.AuthResult)
                : HttpUtility.CreateHttpResponse(request, new Error(WebServicesErrorCodes.Unauthorized)));

        public HttpResponse ExecuteRoute(HttpRequest request)
        {
            var segments = (request.Path ?? string.Empty).Trim('/').Split('/');
            foreach (var route in _routes.Where(t => string.Equals(t.Method.ToString(), request.Method, StringComparison.OrdinalIgnoreCase)))
            {
                var match = Match(route.Segments, segments);
                if (match == null)
                {
                    continue;
                }

                match.UriTemplateMatch.QueryParameters = System.Web.HttpUtility.ParseQueryString(request.Query ?? string.Empty);
                try
                {
                    return route.Handler(request, match);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Unhandled exception in {request.Method} {request.Path}: {ex}");
                    return HttpUtility.CreateHttpResponse(request, HttpStatusCode.InternalServerError);
                }
            }

            return HttpUtility.CreateHttpResponse(request, HttpStatusCode.NotFound);
        }

        private RouteMatch Match(string[] template, string[] segments)
        {
            if (template.Length != segments.Length)
            {
                return null;
            }

            var match = new RouteMatch();
            for (var i = 0; i < template.Length; i++)
            {
                var segment = Uri.UnescapeDataString(segments[i]);
                if (template[i] == "v{version}")
                {
                    if (!segment.StartsWith('v') || !int.TryParse(segment[1..], out var version) || version < 1 || version > _highestVersion)
                    {
                        return null;
                    }

                    match.Version = version;
                }
                else if (template[i].StartsWith('{') && template[i].EndsWith('}'))
                {
                    match.UriTemplateMatch.BoundVariables[template[i][1..^1]] = segment;
                }
                else if (!string.Equals(template[i], segment, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            return match;
        }
    }

    public class Operation
    {
        public bool Available { get; set; }

        public int Version { get; set; }
    }

    public abstract class OperationMap
    {
        public abstract Dictionary<string, Operation> Operations { get; set; }
    }

    public class RootEndpointResponse
    {
        public string Version { get; set; }

        public Dictionary<string, object> VersionDictionary { get; set; }
    }

    public static class HttpUtility
    {
        public static HttpResponse CreateHttpResponse(HttpRequest request) => CreateHttpResponse(request, HttpStatusCode.OK);

        public static HttpResponse CreateHttpResponse(HttpRequest request, HttpStatusCode status) => new HttpResponse(request, status, null);

        /// <summary>
        /// 200 with the body as JSON (camelCase properties, dictionary keys as they are).
        /// </summary>
        public static HttpResponse CreateHttpResponse(HttpRequest request, object body)
            => new HttpResponse(request, HttpStatusCode.OK, JsonConvert.SerializeObject(body, GenericMessage.JsonSettings));

        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error) => CreateHttpResponse(request, error, error.HttpStatusCode);

        public static HttpResponse CreateHttpResponse(HttpRequest request, Error error, HttpStatusCode status)
            => new HttpResponse(request, status, JsonConvert.SerializeObject(error, GenericMessage.JsonSettings));

        /// <summary>
        /// A body that doesn't fit T, or lacks a required member, gives a 400 Error.
        /// </summary>
        public static ResultTuple<T> DeserializeRequest<T>(HttpRequest request)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<T>(request.Body ?? string.Empty, GenericMessage.JsonSettings);
                return result == null
                    ? new ResultTuple<T>(new Error(WebServicesErrorCodes.InvalidRequestBody, "the body is empty"))
                    : new ResultTuple<T>(result);
            }
            catch (JsonException ex)
            {
                return new ResultTuple<T>(new Error(WebServicesErrorCodes.InvalidRequestBody, ex.Message));
            }
        }

        public static bool ConvertBool(string value) => bool.TryParse(value, out var result) && result;

        /// <summary>
        /// The actions the caller's policies allow.
        /// </summary>
        public static ICollection<string> GetRequestPrivileges(HttpRequest request)
            => request.AuthResult?.Policies.SelectMany(t => t.Statements).SelectMany(t => t.Actions).Distinct().ToList() ?? new List<string>();
    }
}

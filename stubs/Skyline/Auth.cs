// Stand-in for the host framework's authentication and policy evaluation (sign-in by API keys from apikeys.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public enum AuthStatus
    {
        Success,
        Unauthenticated
    }

    /// <summary>
    /// One statement of a policy: the actions it allows on the resources it names.
    /// </summary>
    public class PolicyStatement
    {
        public List<string> Actions { get; set; } = new List<string>();

        public List<string> Resource { get; set; } = new List<string>();
    }

    public class Policy
    {
        public List<PolicyStatement> Statements { get; set; } = new List<PolicyStatement>();
    }

    public class AuthResult
    {
        public AuthStatus Status { get; set; }

        public List<Policy> Policies { get; set; } = new List<Policy>();
    }

    /// <summary>
    /// Authenticates a message by the x-api-key header, looked up in apikeys.json beside the binary (key to policies).
    /// </summary>
    public class ApiKeyAuthHandler
    {
        public const string ApiKeyHeader = "x-api-key";

        private readonly Dictionary<string, List<Policy>> _keys = new Dictionary<string, List<Policy>>();

        public ApiKeyAuthHandler(ITraceLogger traceLogger)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "apikeys.json");
            if (File.Exists(path))
            {
                _keys = JsonConvert.DeserializeObject<Dictionary<string, List<Policy>>>(File.ReadAllText(path));
            }
            else
            {
                traceLogger.Error("No API keys: {0} is missing", path);
            }
        }

        public AuthResult Authenticate(GenericMessage message)
        {
            return message.Headers.TryGetValue(ApiKeyHeader, out var key) && key != null && _keys.TryGetValue(key, out var policies)
                ? new AuthResult { Status = AuthStatus.Success, Policies = policies }
                : new AuthResult { Status = AuthStatus.Unauthenticated };
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    using NationalInstruments.Skyline.MessageBus.Auth;

    public class ResourceId
    {
        public static readonly ResourceId Global = new ResourceId("*");

        public ResourceId(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class PolicyEvaluator
    {
        /// <summary>
        /// True when a statement of one of the policies names the action (a trailing * stands for any rest of
        /// the name) on the resource or on *.
        /// </summary>
        public static bool IsAllowed(ResourceId resource, string action, IEnumerable<Policy> policies)
            => policies != null && policies.SelectMany(t => t.Statements).Any(statement =>
                statement.Resource.Any(t => t == "*" || t == resource.Name)
                && statement.Actions.Any(t => t.EndsWith('*') ? action.StartsWith(t[..^1], StringComparison.Ordinal) : t == action));
    }
}

/*
 * Maps each notification operation to a policy action string and checks it against the caller's
 * policies on the global resource; a denied check can be answered with the shared unauthorized
 * error result.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.Notification
{
    internal static class Authorization
    {
        public static readonly Error UnauthorizedError = new Error(WebServicesErrorCodes.Unauthorized);

        /// <summary>
        /// Every call wraps the same UnauthorizedError instance rather than building a new Error.
        /// </summary>
        public static ResultTuple<T> CreateUnauthorizedResult<T>() => new ResultTuple<T>(UnauthorizedError);

        public static bool IsCreateAllowed(AuthResult authResult)
            => IsAllowed("notification:Create", authResult);

        public static bool IsReadAllowed(AuthResult authResult)
            => IsAllowed("notification:Read", authResult);

        public static bool IsUpdateAllowed(AuthResult authResult)
            => IsAllowed("notification:Update", authResult);

        public static bool IsDeleteAllowed(AuthResult authResult)
            => IsAllowed("notification:Delete", authResult);

        public static bool IsApplyAllowed(AuthResult authResult)
            => IsAllowed("notification:Apply", authResult);

        /// <summary>
        /// A null authResult denies every action without calling PolicyEvaluator; otherwise only
        /// the global resource is checked, never a per-item one.
        /// </summary>
        private static bool IsAllowed(string action, AuthResult authResult)
            => authResult != null && PolicyEvaluator.IsAllowed(
                ResourceId.Global, action, authResult.Policies);
    }
}

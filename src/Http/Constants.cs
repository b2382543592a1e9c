namespace NationalInstruments.Skyline.Notification.Http
{
    /// <summary>
    /// Defines strings representing query parameters.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Indicates that an id is being queried.
        /// </summary>
        public const string Id = "id";

        /// <summary>
        /// Indicates that a notification strategy's address group and message templates
        /// should be expanded.
        /// </summary>
        public const string ExpandNotificationConfigurations = "expandNotificationConfigurations";
    }
}

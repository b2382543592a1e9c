using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.Notification.Http.Models
{
    /// <summary>
    /// Notification Strategy
    /// </summary>
    public class NotificationStrategy
    {
        /// <summary>
        /// Strategy Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Display name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Properties
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Parameterless constructor needed for the deserialize step in the HTTP Request Handler
        /// </summary>
        [JsonConstructor]
        public NotificationStrategy()
        {
        }

        /// <summary>
        /// Creates a web notification strategy from the amqp strategy.
        /// The adapter service has all complex objects.
        /// </summary>
        /// <param name="notificationStrategy"></param>
        public NotificationStrategy(
            SkylineMessageLibrary.NotificationMessages.NotificationStrategy notificationStrategy)
        {
            // Properties keeps the same dictionary instance as the message, so a later change made
            // through either object shows in both.
            Id = notificationStrategy.Id;
            DisplayName = notificationStrategy.DisplayName;
            Description = notificationStrategy.Description;
            Properties = notificationStrategy.Properties;
            // Select throws ArgumentNullException if the message has no configuration list. An
            // empty list maps to an empty list.
            NotificationConfigurations =
                notificationStrategy.NotificationConfigurations.Select(t =>
                    {
                        return new NotificationConfiguration(t);
                    })
                    .ToList();
        }

        /// <summary>
        /// Converts back to an AMQP notification strategy.
        /// </summary>
        /// <returns></returns>
        public SkylineMessageLibrary.NotificationMessages.NotificationStrategy ToAmqpNotificationStrategy()
        {
            // NotificationConfigurations must be set here. JSON input enforces this through
            // Required.Always, but an instance built with the parameterless constructor and never
            // filled makes Select throw.
            return new SkylineMessageLibrary.NotificationMessages.NotificationStrategy()
            {
                Id = Id,
                DisplayName = DisplayName,
                Description = Description,
                Properties = Properties,
                NotificationConfigurations = NotificationConfigurations.Select(t =>
                    {
                        return t.ToAmqpNotificationConfiguration();
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Gets or Sets a list of Notification Configuration within the strategy
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<NotificationConfiguration> NotificationConfigurations { get; set; }
    }
}

/*
 * Builds the version 1 operation map for the notification HTTP service. It is a fixed table of
 * nine delete, read and write operations across address groups, message templates and notification
 * strategies, each marked available at version 1.
 */
using System.Collections.Generic;

using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.Notification.Http
{
    public class V1Operations : OperationMap
    {
        /// <inheritdoc/>
        public override sealed Dictionary<string, Operation> Operations { get; set; }

        /// <inheritdoc/>
        public V1Operations(ICollection<string> privileges) : base()
        {
            // The table is replaced whole at construction. Adding a key here is how a new
            // operation becomes listed, and a duplicate key would make the collection initializer
            // throw ArgumentException.
            Operations = new Dictionary<string, Operation>
            {
                { "deleteAddressGroups", new Operation{Available = true, Version = 1 } },
                { "readAddressGroups", new Operation{Available = true, Version = 1 } },
                { "writeAddressGroups", new Operation{Available = true, Version = 1 } },
                { "deleteMessageTemplates", new Operation{Available = true, Version = 1 } },
                { "readMessageTemplates", new Operation{Available = true, Version = 1 } },
                { "writeMessageTemplates", new Operation{Available = true, Version = 1 } },
                { "deleteNotificationStrategies", new Operation{Available = true, Version = 1 } },
                { "readNotificationStrategies", new Operation{Available = true, Version = 1 } },
                { "writeNotificationStrategies", new Operation{Available = true, Version = 1 } }
            };
        }
    }
}

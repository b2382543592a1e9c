/*
 * Reports which requested notification strategy IDs were applied and which were not found, either
 * computed from a request and its applied strategies or left empty.
 */
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.SkylineMessageLibrary.NotificationMessages;

namespace NationalInstruments.Skyline.Notification
{
    public class ApplyNotificationStrategiesResult
    {
        public IEnumerable<string> Applied
        {
            get;
        }

        public IEnumerable<string> NotFound
        {
            get;
        }

        public ApplyNotificationStrategiesResult(IEnumerable<string> attempted, IEnumerable<NotificationStrategy> applied)
        {
            var appliedIds = applied.Select(t => t.Id);
            Applied = appliedIds;
            // Except yields distinct IDs, so attempted {a, b, b, c} with applied {a} gives
            // NotFound {b, c}; Applied stays an unmaterialized query over applied.
            NotFound = attempted.Except(appliedIds).ToList();
        }

        public ApplyNotificationStrategiesResult()
        {
            Applied = new List<string>();
            NotFound = new List<string>();
        }
    }
}

/*
 * Holds the IDs of notification configurations that a delete removed and those it could not find.
 */
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.Notification
{
   public class DeleteNotificationConfigurationResult
   {
      public IEnumerable<string> Deleted
      {
         get;
      }

      public IEnumerable<string> NotFound
      {
         get;
      }

      public DeleteNotificationConfigurationResult(IEnumerable<string> deleted, IEnumerable<string> notFound)
      {
         // Null inputs become empty sequences, so neither property is ever null.
         Deleted = deleted ?? Enumerable.Empty<string>();
         NotFound = notFound ?? Enumerable.Empty<string>();
      }
   }
}

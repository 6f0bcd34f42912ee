// Stand-in for the OneSignal client's notification types (Com.OneSignal.Abstractions): an opened
// notification and the data it carries, with the field names the app reads.
using System.Collections.Generic;

namespace Com.OneSignal.Abstractions
{
    public delegate void NotificationOpened(OSNotificationOpenedResult result);

    public class OSNotificationOpenedResult
    {
        public OSNotification notification;
    }

    public class OSNotification
    {
        public OSNotificationPayload payload;
    }

    public class OSNotificationPayload
    {
        public Dictionary<string, object> additionalData;
    }
}

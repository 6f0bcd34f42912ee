// Stand-in for the OneSignal push service's client (Com.OneSignal): the init chain, the device's
// tags (kept here, readable through Tags, and printed on the console at each change), and the
// notification-opened handler the app registers.
// No push server reaches this machine: OpenNotification hands a notification's data to that
// handler, as a tap on the notification would.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.OneSignal.Abstractions;

namespace Com.OneSignal
{
    public class OneSignal
    {
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private NotificationOpened notificationOpened;

        public static OneSignal Current { get; } = new OneSignal();

        /// <summary>The tags sent and not deleted since the start.</summary>
        public IReadOnlyDictionary<string, string> Tags
        {
            get
            {
                lock (tags)
                {
                    return new Dictionary<string, string>(tags);
                }
            }
        }

        public OneSignalBuilder StartInit(string appId)
        {
            return new OneSignalBuilder(this);
        }

        public void SendTag(string tagName, string tagValue)
        {
            lock (tags)
            {
                tags[tagName] = tagValue;
                PrintTags();
            }
        }

        public void DeleteTag(string key)
        {
            lock (tags)
            {
                if (tags.Remove(key))
                    PrintTags();
            }
        }

        private void PrintTags()
        {
            Console.WriteLine("tags: " + string.Join(" ", tags.Select(t => t.Key + "=" + t.Value)));
        }

        /// <summary>
        /// Delivers an opened notification carrying additionalData to the handler registered with
        /// HandleNotificationOpened. Returns false when no handler is registered (EndInit not done).
        /// </summary>
        public bool OpenNotification(Dictionary<string, object> additionalData)
        {
            var handler = notificationOpened;
            if (handler == null)
                return false;
            handler(new OSNotificationOpenedResult
            {
                notification = new OSNotification
                {
                    payload = new OSNotificationPayload { additionalData = additionalData }
                }
            });
            return true;
        }

        internal void Init(NotificationOpened handler)
        {
            notificationOpened = handler;
        }
    }

    /// <summary>StartInit(...).HandleNotificationOpened(...).EndInit(): the settings take effect at EndInit.</summary>
    public class OneSignalBuilder
    {
        private readonly OneSignal oneSignal;
        private NotificationOpened notificationOpened;

        internal OneSignalBuilder(OneSignal oneSignal)
        {
            this.oneSignal = oneSignal;
        }

        public OneSignalBuilder HandleNotificationOpened(NotificationOpened handler)
        {
            notificationOpened = handler;
            return this;
        }

        public void EndInit()
        {
            oneSignal.Init(notificationOpened);
        }
    }
}

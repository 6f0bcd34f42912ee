// Stand-in for Plugin.Calendars' Calendar: one calendar of the device, and whether events can be
// added to it. DeviceCalendars keeps each calendar with its events in the data folder.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.Calendars.Abstractions
{
    public class Calendar
    {
        [JsonProperty]
        public string ExternalID { get; internal set; }

        [JsonProperty]
        public string Name { get; internal set; }

        [JsonProperty]
        public string AccountName { get; internal set; }

        [JsonProperty]
        public bool CanEditEvents { get; internal set; }

        [JsonProperty]
        internal List<CalendarEvent> Events { get; set; } = new List<CalendarEvent>();
    }
}

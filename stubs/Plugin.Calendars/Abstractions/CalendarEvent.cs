// Stand-in for Plugin.Calendars' CalendarEvent: an event of a device calendar.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.Calendars.Abstractions
{
    public class CalendarEvent
    {
        /// <summary>Given by the calendar when the event is first added.</summary>
        [JsonProperty]
        public string ExternalID { get; internal set; }

        public string Name { get; set; }

        public string Location { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public IList<CalendarEventReminder> Reminders { get; set; }
    }
}

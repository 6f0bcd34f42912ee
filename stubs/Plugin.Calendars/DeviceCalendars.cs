// Stand-in for the device calendar behind Plugin.Calendars: the calendars and their events are kept
// in calendars.json in the data folder (TALK_DATA, or LocalApplicationData/Talk). A device starts
// with one writable calendar of its own; the file may be edited to add others.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.Calendars.Abstractions;

namespace Plugin.Calendars
{
    public class DeviceCalendars
    {
        private static readonly object FileLock = new object();

        public Task<IList<Calendar>> GetCalendarsAsync()
        {
            lock (FileLock)
            {
                return Task.FromResult<IList<Calendar>>(Load());
            }
        }

        /// <summary>
        /// Adds the event to the calendar, or replaces it there when it was added before (same
        /// ExternalID).
        /// </summary>
        public Task AddOrUpdateEventAsync(Calendar calendar, CalendarEvent calendarEvent)
        {
            lock (FileLock)
            {
                var calendars = Load();
                var target = calendars.FirstOrDefault(c => c.ExternalID == calendar.ExternalID);
                if (target == null || !target.CanEditEvents)
                    return Task.FromException(new ArgumentException("The calendar cannot take events: " + calendar.Name));

                if (calendarEvent.ExternalID == null)
                    calendarEvent.ExternalID = Guid.NewGuid().ToString();
                target.Events.RemoveAll(e => e.ExternalID == calendarEvent.ExternalID);
                target.Events.Add(calendarEvent);
                Save(calendars);
                return Task.CompletedTask;
            }
        }

        private static string FilePath()
        {
            var folder = Environment.GetEnvironmentVariable("TALK_DATA");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "calendars.json");
        }

        private static List<Calendar> Load()
        {
            var path = FilePath();
            if (!File.Exists(path))
            {
                var own = new List<Calendar>
                {
                    new Calendar { ExternalID = "1", Name = "Calendario", AccountName = "Telefono", CanEditEvents = true }
                };
                Save(own);
                return own;
            }
            return JsonConvert.DeserializeObject<List<Calendar>>(File.ReadAllText(path)) ?? new List<Calendar>();
        }

        private static void Save(List<Calendar> calendars)
        {
            File.WriteAllText(FilePath(), JsonConvert.SerializeObject(calendars, Formatting.Indented));
        }
    }
}

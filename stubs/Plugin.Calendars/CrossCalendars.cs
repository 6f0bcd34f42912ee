// Stand-in for Plugin.Calendars' CrossCalendars: the device's calendars, the one ProgrammaView
// adds a talk to.
namespace Plugin.Calendars
{
    public static class CrossCalendars
    {
        public static DeviceCalendars Current { get; } = new DeviceCalendars();
    }
}

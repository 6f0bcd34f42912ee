// Stand-in for XamForms.Controls.Calendar's event arguments: the date a calendar event is about.
using System;

namespace XamForms.Controls
{
    public class DateTimeEventArgs : EventArgs
    {
        public DateTime DateTime { get; set; }
    }
}

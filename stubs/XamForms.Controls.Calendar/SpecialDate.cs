// Stand-in for XamForms.Controls.Calendar's SpecialDate: a date the calendar shows in its own
// colours and font, and whether it can be clicked.
using System;
using Xamarin.Forms;

namespace XamForms.Controls
{
    public class SpecialDate
    {
        public SpecialDate(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; set; }

        public bool Selectable { get; set; }

        public FontAttributes? FontAttributes { get; set; }

        public Color? TextColor { get; set; }

        public Color? BackgroundColor { get; set; }
    }
}

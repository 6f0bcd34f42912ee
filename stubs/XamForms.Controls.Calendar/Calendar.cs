// Stand-in for XamForms.Controls.Calendar's Calendar control, drawn from plain Forms views: a
// title row (left arrow, month, right arrow), the weekday names, and a button per day of the shown
// month (the month of StartDate). Clicking a day selects it and raises DateClicked; an arrow moves
// StartDate one month and raises LeftArrowClicked / RightArrowClicked. Setting SelectedDate in
// code selects that day without raising DateClicked, and setting the day already selected keeps
// it selected.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace XamForms.Controls
{
    public class Calendar : ContentView
    {
        public static readonly BindableProperty SelectedBorderColorProperty = LookProperty("SelectedBorderColor", typeof(Color), Color.Black);
        public static readonly BindableProperty SelectedFontSizeProperty = LookProperty("SelectedFontSize", typeof(double), 14d);
        public static readonly BindableProperty WeekdaysFontSizeProperty = LayoutProperty("WeekdaysFontSize", typeof(double), 12d);
        public static readonly BindableProperty TitleLabelFontSizeProperty = LayoutProperty("TitleLabelFontSize", typeof(double), 16d);
        public static readonly BindableProperty DatesFontSizeProperty = LookProperty("DatesFontSize", typeof(double), 14d);
        public static readonly BindableProperty TitleRightArrowTextColorProperty = LayoutProperty("TitleRightArrowTextColor", typeof(Color), Color.Black);
        public static readonly BindableProperty TitleLeftArrowTextColorProperty = LayoutProperty("TitleLeftArrowTextColor", typeof(Color), Color.Black);
        public static readonly BindableProperty DatesBackgroundColorProperty = LookProperty(nameof(DatesBackgroundColor), typeof(Color), Color.White);
        public static readonly BindableProperty StartDayProperty = LayoutProperty("StartDay", typeof(DayOfWeek), DayOfWeek.Sunday);
        public static readonly BindableProperty SelectedBorderWidthProperty = LookProperty("SelectedBorderWidth", typeof(int), 3);
        public static readonly BindableProperty DisabledBorderColorProperty = LookProperty("DisabledBorderColor", typeof(Color), Color.Transparent);

        private readonly Dictionary<DateTime, Button> dayButtons = new Dictionary<DateTime, Button>();
        private DateTime startDate = DateTime.Today;
        private DateTime? selectedDate;

        private readonly Button leftArrow = new Button { Text = "<", BackgroundColor = Color.Transparent };
        private readonly Button rightArrow = new Button { Text = ">", BackgroundColor = Color.Transparent };
        private readonly Label title = new Label
        {
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.Center
        };
        private readonly Grid days = new Grid { ColumnSpacing = 1, RowSpacing = 1 };

        /// <summary>
        /// Content: a StackLayout of the title row (left arrow, month name, right arrow) and the
        /// grid of weekday names and day buttons.
        /// </summary>
        public Calendar()
        {
            leftArrow.Clicked += (s, e) =>
            {
                StartDate = startDate.AddMonths(-1);
                LeftArrowClicked?.Invoke(this, new DateTimeEventArgs { DateTime = StartDate });
            };
            rightArrow.Clicked += (s, e) =>
            {
                StartDate = startDate.AddMonths(1);
                RightArrowClicked?.Invoke(this, new DateTimeEventArgs { DateTime = StartDate });
            };
            for (int column = 0; column < 7; column++)
                days.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            var titleRow = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { leftArrow, title, rightArrow } };
            Content = new StackLayout { Spacing = 2, Children = { titleRow, days } };
            BuildMonth();
        }

        public event EventHandler<DateTimeEventArgs> DateClicked;
        public event EventHandler<DateTimeEventArgs> LeftArrowClicked;
        public event EventHandler<DateTimeEventArgs> RightArrowClicked;

        /// <summary>
        /// Only a getter here, so code can set this color only through
        /// SetValue(DatesBackgroundColorProperty, ...), whereas the library's Calendar also has a
        /// setter for it.
        /// </summary>
        public Color DatesBackgroundColor => (Color)GetValue(DatesBackgroundColorProperty);

        /// <summary>A day of the month shown; setting it shows that month.</summary>
        public DateTime StartDate
        {
            get { return startDate; }
            set
            {
                startDate = value;
                OnPropertyChanged();
                BuildMonth();
            }
        }

        /// <summary>The selected day (the time is dropped), or null when none is.</summary>
        public DateTime? SelectedDate
        {
            get { return selectedDate; }
            set
            {
                selectedDate = value?.Date;
                SelectedDates.Clear();
                if (selectedDate != null)
                    SelectedDates.Add(selectedDate.Value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedDates));
                UpdateDays();
            }
        }

        /// <summary>The selection: the selected day, or empty.</summary>
        public List<DateTime> SelectedDates { get; } = new List<DateTime>();

        public ICollection<SpecialDate> SpecialDates { get; } = new List<SpecialDate>();

        /// <summary>Shows SpecialDates again after they were changed.</summary>
        public void RaiseSpecialDatesChanged()
        {
            UpdateDays();
        }

        private static BindableProperty LayoutProperty(string name, Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(Calendar), defaultValue,
                propertyChanged: (b, o, n) => ((Calendar)b).BuildMonth());
        }

        private static BindableProperty LookProperty(string name, Type type, object defaultValue)
        {
            return BindableProperty.Create(name, type, typeof(Calendar), defaultValue,
                propertyChanged: (b, o, n) => ((Calendar)b).UpdateDays());
        }

        /// <summary>Shows the month of StartDate: its name, the weekday names and a button per day.</summary>
        private void BuildMonth()
        {
            var culture = CultureInfo.CurrentCulture;
            var first = new DateTime(startDate.Year, startDate.Month, 1);
            var startDay = (DayOfWeek)GetValue(StartDayProperty);

            leftArrow.TextColor = (Color)GetValue(TitleLeftArrowTextColorProperty);
            rightArrow.TextColor = (Color)GetValue(TitleRightArrowTextColorProperty);
            title.FontSize = (double)GetValue(TitleLabelFontSizeProperty);
            title.Text = first.ToString("MMMM yyyy", culture);

            days.Children.Clear();
            for (int column = 0; column < 7; column++)
            {
                var weekday = (DayOfWeek)(((int)startDay + column) % 7);
                days.Children.Add(new Label
                {
                    Text = culture.DateTimeFormat.GetAbbreviatedDayName(weekday),
                    FontSize = (double)GetValue(WeekdaysFontSizeProperty),
                    HorizontalTextAlignment = TextAlignment.Center
                }, column, 0);
            }

            dayButtons.Clear();
            int offset = ((int)first.DayOfWeek - (int)startDay + 7) % 7;
            // Only the days of the shown month get buttons, and the grid cells before the first
            // and after the last day stay empty, whereas the library's Calendar also fills those
            // cells with days of the previous and next months.
            for (var day = first; day.Month == first.Month; day = day.AddDays(1))
            {
                var date = day;
                var button = new Button { Text = date.Day.ToString(culture), Padding = 0 };
                button.Clicked += (s, e) =>
                {
                    SelectedDate = date;
                    DateClicked?.Invoke(this, new DateTimeEventArgs { DateTime = date });
                };
                int cell = offset + date.Day - 1;
                days.Children.Add(button, cell % 7, cell / 7 + 1);
                dayButtons[date] = button;
            }
            UpdateDays();
        }

        /// <summary>Gives each day button the look of a plain, special or selected date.</summary>
        private void UpdateDays()
        {
            foreach (var pair in dayButtons)
            {
                var special = SpecialDates.FirstOrDefault(s => s.Date.Date == pair.Key);
                bool selected = selectedDate == pair.Key;
                bool enabled = special == null || special.Selectable;
                var button = pair.Value;
                button.IsEnabled = enabled;
                button.BackgroundColor = special?.BackgroundColor ?? DatesBackgroundColor;
                button.TextColor = special?.TextColor ?? Color.Black;
                button.FontAttributes = special?.FontAttributes ?? FontAttributes.None;
                button.FontSize = selected ? (double)GetValue(SelectedFontSizeProperty) : (double)GetValue(DatesFontSizeProperty);
                button.BorderColor = selected ? (Color)GetValue(SelectedBorderColorProperty) : enabled ? Color.Transparent : (Color)GetValue(DisabledBorderColorProperty);
                button.BorderWidth = selected ? (int)GetValue(SelectedBorderWidthProperty) : enabled ? 0 : 1;
            }
        }
    }
}

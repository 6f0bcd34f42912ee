using System;
using System.Globalization;

using Xamarin.Forms;

namespace Talk.Views.Helper
{
    /// <summary>
    /// OrId to the visibility of a speaker's details: true when the user may open them, as
    /// OratoreView.OnItemSelected allows (admin, coordinator, assistant, or the speaker).
    /// </summary>
    public class OratoreConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (App.Oratore == null)
                return App.Admin;
            return App.Admin || App.Oratore.IsCoordinatore || App.Oratore.IsAssistente || Equals(value as string, App.Oratore.OrId);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

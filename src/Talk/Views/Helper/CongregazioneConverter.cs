using System;
using System.Globalization;

using Xamarin.Forms;

namespace Talk.Views.Helper
{
    /// <summary>
    /// CoId to the visibility of a congregation's details: true when the user may open them, as
    /// CongregazioneView.OnItemSelected allows (admin, coordinator, assistant, or the user's own
    /// congregation).
    /// </summary>
    public class CongregazioneConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (App.Oratore == null)
                return App.Admin;
            return App.Admin || App.Oratore.IsCoordinatore || App.Oratore.IsAssistente || Equals(value as string, App.Oratore.Congregazione?.CoId);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

// Stand-in for Xamarin.Essentials' PhoneDialer: no dialer here, so the number it would open is
// printed on the console.
using System;

namespace Xamarin.Essentials
{
    public static class PhoneDialer
    {
        /// <summary>Throws ArgumentNullException when there is no number to dial.</summary>
        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                throw new ArgumentNullException(nameof(number));
            Console.WriteLine("[PhoneDialer] open " + number);
        }
    }
}

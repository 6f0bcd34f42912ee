/*
 * Adds one HttpClient, shared by every instance, to the partial DiscorsoView page.
 */
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using Plugin.Calendars;
using Plugin.Calendars.Abstractions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Talk.Services;

namespace Talk.Views
{
    public partial class DiscorsoView : ContentPage
    {
        /// <summary>
        /// Being static and readonly, one client and its connections are reused, not created per
        /// page.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
    }
}

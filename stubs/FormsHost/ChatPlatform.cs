// Stand-in for what the chat's platform head registers on a phone: XLabs' Resolver with the media
// picker (stubs/XLabs: a file picker) and TALK's IAudio (prints the file it would play), and TALK's
// ILocalize in DependencyService (the current culture). The start calls Register() before it
// creates TALK.App.
using System;
using System.Globalization;
using TALK;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Services.Media;

namespace TalkHost
{
    public static class ChatPlatform
    {
        public static void Register()
        {
            Resolver.SetResolver(new SimpleContainer()
                .Register<IMediaPicker>(new MediaPicker())
                .Register<IAudio>(new ConsoleAudio())
                .GetResolver());
            DependencyService.Register<ILocalize, CurrentCultureLocalize>();
        }

        class ConsoleAudio : IAudio
        {
            public void PlayWavFile(string fileName)
            {
                Console.WriteLine("Audio: would play " + fileName);
            }
        }

        class CurrentCultureLocalize : ILocalize
        {
            public CultureInfo GetCurrentCultureInfo()
            {
                return CultureInfo.CurrentCulture;
            }
        }
    }
}

// Stand-in for Xamarin.Essentials' Connectivity: this machine reports Internet access, or none
// while the setting TALK_NETWORK is "none" (read at each call, as a phone's line comes and goes).
using System;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            string.Equals(Environment.GetEnvironmentVariable("TALK_NETWORK"), "none", StringComparison.OrdinalIgnoreCase)
                ? NetworkAccess.None : NetworkAccess.Internet;
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }
}

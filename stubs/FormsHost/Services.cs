// The host's stand-in: its settings and the DependencyService services that Forms.Init and the
// Android head register on a phone (system resources, the Application.Properties store, IVersion,
// ICloseApplication, IMapService), as plain stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Talk.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TalkHost
{
    /// <summary>The stand-in's settings, read from the environment at each use.</summary>
    internal static class HostSettings
    {
        /// <summary>TALK_DATA, or LocalApplicationData/Talk; created on demand.</summary>
        public static string DataFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TALK_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>TALK_IDIOM=Tablet gives a tablet; anything else a phone.</summary>
        public static TargetIdiom Idiom =>
            string.Equals(Environment.GetEnvironmentVariable("TALK_IDIOM"), "Tablet", StringComparison.OrdinalIgnoreCase)
                ? TargetIdiom.Tablet
                : TargetIdiom.Phone;

        /// <summary>TALK_VERSION, the installed version's name (default "1.0").</summary>
        public static string Version => Environment.GetEnvironmentVariable("TALK_VERSION") ?? "1.0";

        /// <summary>TALK_VERSION_ID, the installed version's number (default 1).</summary>
        public static int VersionId =>
            int.TryParse(Environment.GetEnvironmentVariable("TALK_VERSION_ID"), out int id) ? id : 1;
    }

    /// <summary>The system styles (Device.Styles) that Application reads when it is created.</summary>
    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            foreach (string key in new[]
            {
                Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey,
                Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey, Device.Styles.CaptionStyleKey,
            })
                resources[key] = new Style(typeof(Label));
            return resources;
        }
    }

    /// <summary>
    /// Keeps Application.Current.Properties in a file of the data folder, so they survive a restart.
    /// The tasks it returns are already complete: Forms reads Properties with .Result on the main
    /// thread, which must not wait for the main thread.
    /// </summary>
    internal sealed class PropertiesStore : IDeserializer
    {
        static string FilePath => Path.Combine(HostSettings.DataFolder, "Properties.xml");

        static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!File.Exists(FilePath))
                return Task.FromResult<IDictionary<string, object>>(null);
            using (FileStream stream = File.OpenRead(FilePath))
                return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)serializer.ReadObject(stream));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (FileStream stream = File.Create(FilePath))
                serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            return Task.CompletedTask;
        }
    }

    /// <summary>The installed app's version, from the settings; the store is Google Play.</summary>
    internal sealed class VersionService : IVersion
    {
        readonly Host host;

        public VersionService(Host host)
        {
            this.host = host;
        }

        public string GetAppVersion() => HostSettings.Version;

        public int GetAppIdVersion() => HostSettings.VersionId;

        public string StoreName() => "Google Play";

        public void UpdateApp() => host.Print("update: the store page of the app would open");
    }

    /// <summary>Closing the app ends the run.</summary>
    internal sealed class CloseApplicationService : ICloseApplication
    {
        readonly Host host;

        public CloseApplicationService(Host host)
        {
            this.host = host;
        }

        public void closeApplication()
        {
            host.Print("close application");
            host.Stop();
        }
    }

    /// <summary>No Google Maps app on this device.</summary>
    internal sealed class MapService : IMapService
    {
        public bool HasGoogleMapAvailable() => false;
    }
}

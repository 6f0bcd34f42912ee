// Stand-in for Realm .NET 10.x sync (stubs/Realm, see README.md): sign-in accepts any credentials,
// and the partition's file in the data folder is the server's copy.
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Realms.Sync
{
    public enum MetadataPersistenceMode
    {
        NotEncrypted
    }

    public class AppConfiguration
    {
        public AppConfiguration(string appId)
        {
        }

        public MetadataPersistenceMode? MetadataPersistenceMode { get; set; }
    }

    public class App
    {
        public static App Create(AppConfiguration config)
        {
            return new App();
        }

        public Task<User> LogInAsync(Credentials credentials)
        {
            return Task.FromResult(new User());
        }
    }

    public class Credentials
    {
        public static Credentials EmailPassword(string email, string password)
        {
            return new Credentials();
        }
    }

    public class User
    {
    }

    // The partition's file is <data folder>/realm/<partition>.json.
    public class SyncConfiguration : RealmConfigurationBase
    {
        public SyncConfiguration(string partition, User user) : base(FileName(partition))
        {
        }

        static string FileName(string partition)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(partition.Select(c => invalid.Contains(c) ? '_' : c).ToArray()) + ".json";
        }

        // A partition shipped beside Realm.dll, in Partitions/ (CodeBase: where it was loaded from,
        // also when a test runner shadow-copies it).
        internal override string ShippedPath =>
            Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(Realm).Assembly.CodeBase).LocalPath), "Partitions", Path.GetFileName(DatabasePath));

        internal override bool IsSynced => true;
    }
}

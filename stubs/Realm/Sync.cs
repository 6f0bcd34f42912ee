// Stand-in for Realm .NET 10.x sync (stubs/Realm, see README.md): sign-in accepts any credentials,
// and the partition's file in the data folder is the server's copy.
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
            AppId = appId;
        }

        internal string AppId { get; }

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

    public class SyncConfiguration : RealmConfigurationBase
    {
        public SyncConfiguration(string partition, User user)
        {
        }
    }
}

// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): a small local object database.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Realms
{
    public abstract class RealmConfigurationBase
    {
        public string DatabasePath { get; protected set; }
    }

    public sealed class Realm : IDisposable
    {
        public RealmConfigurationBase Config { get; }

        public bool IsClosed { get; private set; }

        public static Realm GetInstance(RealmConfigurationBase config = null)
        {
            throw new NotImplementedException();
        }

        public static Task<Realm> GetInstanceAsync(RealmConfigurationBase config = null)
        {
            throw new NotImplementedException();
        }

        public static void DeleteRealm(RealmConfigurationBase configuration)
        {
        }

        public Transaction BeginWrite()
        {
            return new Transaction();
        }

        public IQueryable<T> All<T>() where T : RealmObject
        {
            return Enumerable.Empty<T>().AsQueryable();
        }

        public T Find<T>(string primaryKey) where T : RealmObject
        {
            return null;
        }

        public T Find<T>(long? primaryKey) where T : RealmObject
        {
            return null;
        }

        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            return obj;
        }

        public void Remove(RealmObject obj)
        {
        }

        public void RemoveRange<T>(IQueryable<T> range) where T : RealmObject
        {
        }

        public void RemoveAll<T>() where T : RealmObject
        {
        }

        public void RemoveAll()
        {
        }

        public bool Refresh()
        {
            return false;
        }

        public void Dispose()
        {
            IsClosed = true;
        }
    }

    public class Transaction : IDisposable
    {
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}

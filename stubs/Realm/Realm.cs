// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): a small local object database.
// A realm is one JSON file (format in README.md); All<T>() is LINQ over the live objects, one object
// per primary key; a commit writes the whole file and tells the bound lists and changed objects, a
// transaction disposed without Commit rolls back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Realms.Exceptions;

namespace Realms
{
    public abstract class RealmConfigurationBase
    {
        internal RealmConfigurationBase(string fileName)
        {
            // The data folder: TALK_DATA, or LocalApplicationData/Talk.
            string data = Environment.GetEnvironmentVariable("TALK_DATA");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
            DatabasePath = Path.Combine(data, "realm", fileName);
        }

        public string DatabasePath { get; }

        // The file a missing partition is taken from (synced realms only).
        internal virtual string ShippedPath => null;

        // True when the file is the server's copy, which DeleteRealm keeps.
        internal virtual bool IsSynced => false;
    }

    // The default local realm of Realm.GetInstance().
    internal sealed class RealmConfiguration : RealmConfigurationBase
    {
        internal RealmConfiguration() : base("default.realm")
        {
        }
    }

    public sealed class Realm : IDisposable
    {
        readonly Store store;

        Realm(RealmConfigurationBase config, Store store)
        {
            Config = config;
            this.store = store;
        }

        public RealmConfigurationBase Config { get; }

        public bool IsClosed { get; private set; }

        public static Realm GetInstance(RealmConfigurationBase config = null)
        {
            config = config ?? new RealmConfiguration();
            try
            {
                return new Realm(config, Store.Open(config));
            }
            catch (Exception e) when (!(e is RealmException))
            {
                throw new RealmException("Cannot open the realm " + config.DatabasePath + ": " + e.Message, e);
            }
        }

        public static Task<Realm> GetInstanceAsync(RealmConfigurationBase config = null)
        {
            try
            {
                return Task.FromResult(GetInstance(config));
            }
            catch (RealmException e)
            {
                return Task.FromException<Realm>(e);
            }
        }

        // Drops the local copy. A synced realm's file is the server's copy: it stays, and the next open
        // reads it again, as a download would.
        public static void DeleteRealm(RealmConfigurationBase configuration)
        {
            Store.Forget(configuration.DatabasePath);
            if (!configuration.IsSynced && File.Exists(configuration.DatabasePath))
                File.Delete(configuration.DatabasePath);
        }

        public Transaction BeginWrite()
        {
            return new Transaction(store);
        }

        public IQueryable<T> All<T>() where T : RealmObject
        {
            return new Results<T>(store, new LiveObjects<T>(store).AsQueryable());
        }

        public T Find<T>(string primaryKey) where T : RealmObject
        {
            return (T)store.Find(typeof(T), primaryKey);
        }

        public T Find<T>(long? primaryKey) where T : RealmObject
        {
            return (T)store.Find(typeof(T), Store.KeyString(primaryKey));
        }

        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            return (T)store.Add(obj, update);
        }

        public void Remove(RealmObject obj)
        {
            store.Remove(obj);
        }

        public void RemoveRange<T>(IQueryable<T> range) where T : RealmObject
        {
            foreach (T obj in range.ToList())
                store.Remove(obj);
        }

        public void RemoveAll<T>() where T : RealmObject
        {
            foreach (RealmObject obj in store.TableOf(typeof(T)).Items.ToList())
                store.Remove(obj);
        }

        public void RemoveAll()
        {
            store.Clear();
        }

        // Every open instance of a file shares its objects, so there is nothing newer to see.
        public bool Refresh()
        {
            return false;
        }

        public void Dispose()
        {
            if (!IsClosed)
            {
                IsClosed = true;
                store.Close();
            }
        }

        // The objects of one class, read afresh at each enumeration (a copy, so that a loop may
        // change or remove them).
        sealed class LiveObjects<T> : IEnumerable<T>
        {
            readonly Store store;

            internal LiveObjects(Store store)
            {
                this.store = store;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return store.TableOf(typeof(T)).Items.Cast<T>().ToList().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }

    // A query's results, as Realm's: LINQ over the live objects, whose queries are results too; a list
    // bound to them hears after each commit that they may have changed (a reset).
    internal sealed class Results<T> : IOrderedQueryable<T>, IQueryProvider, INotifyCollectionChanged
    {
        readonly Store store;
        readonly IQueryable<T> query;
        NotifyCollectionChangedEventHandler changed;

        internal Results(Store store, IQueryable<T> query)
        {
            this.store = store;
            this.query = query;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                if (changed == null)
                    store.Committed += OnCommitted;
                changed += value;
            }
            remove
            {
                changed -= value;
                if (changed == null)
                    store.Committed -= OnCommitted;
            }
        }

        void OnCommitted() => changed?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        public Type ElementType => query.ElementType;
        public Expression Expression => query.Expression;
        public IQueryProvider Provider => this;
        public IEnumerator<T> GetEnumerator() => query.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) =>
            new Results<TElement>(store, query.Provider.CreateQuery<TElement>(expression));
        public IQueryable CreateQuery(Expression expression) => query.Provider.CreateQuery(expression);
        public TResult Execute<TResult>(Expression expression) => query.Provider.Execute<TResult>(expression);
        public object Execute(Expression expression) => query.Provider.Execute(expression);
    }

    public class Transaction : IDisposable
    {
        readonly Store store;
        readonly Store.Snapshot snapshot;
        bool done;

        internal Transaction(Store store)
        {
            this.store = store;
            snapshot = store.TakeSnapshot();
        }

        public void Commit()
        {
            store.Save();
            done = true;
            store.Notify(snapshot);

        }

        // Without Commit, the objects go back to what they were at BeginWrite.
        public void Dispose()
        {
            if (!done)
            {
                store.RollBack(snapshot);
                done = true;
            }
        }
    }
}

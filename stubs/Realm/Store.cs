// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): the objects of one realm file, shared by
// every open Realm of that file, and the file's JSON form (README.md). A class's objects are read
// from the file the first time the class is used; classes not used yet are written back unchanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms.Exceptions;

namespace Realms
{
    internal sealed class Store
    {
        static readonly Dictionary<string, Store> open = new Dictionary<string, Store>();

        readonly string path;
        int users;
        Dictionary<string, JArray> unread;
        readonly Dictionary<Type, Table> tables = new Dictionary<Type, Table>();

        Store(string path, Dictionary<string, JArray> unread)
        {
            this.path = path;
            this.unread = unread;
        }

        internal static Store Open(RealmConfigurationBase config)
        {
            lock (open)
            {
                if (!open.TryGetValue(config.DatabasePath, out Store store))
                {
                    store = new Store(config.DatabasePath, Load(config));
                    open[config.DatabasePath] = store;
                }
                store.users++;
                return store;
            }
        }

        internal void Close()
        {
            lock (open)
            {
                if (--users == 0 && open.TryGetValue(path, out Store store) && store == this)
                    open.Remove(path);
            }
        }

        internal static void Forget(string path)
        {
            lock (open)
                open.Remove(path);
        }

        static Dictionary<string, JArray> Load(RealmConfigurationBase config)
        {
            string file = config.DatabasePath;
            if (!File.Exists(file) && config.ShippedPath != null && File.Exists(config.ShippedPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(config.ShippedPath, file);
            }
            var classes = new Dictionary<string, JArray>();
            if (File.Exists(file))
            {
                using (var reader = new JsonTextReader(File.OpenText(file)) { DateParseHandling = DateParseHandling.None })
                {
                    foreach (JProperty c in JObject.Load(reader).Properties())
                        classes[c.Name] = (JArray)c.Value;
                }
            }
            return classes;
        }

        internal void Save()
        {
            // An unmanaged object set on a link joins the realm, as Add does for a whole graph.
            foreach (Table table in tables.Values.ToList())
                foreach (RealmObject obj in table.Items.ToList())
                    foreach (PropertyInfo link in table.Links)
                        if (link.GetValue(obj) is RealmObject linked && linked.Store == null)
                            Add(linked, false);
            var root = new JObject();
            foreach (var c in unread)
                root[c.Key] = c.Value;
            foreach (Table table in tables.Values)
                root[table.Type.Name] = new JArray(table.Items.Select(table.ToJson));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        internal Table TableOf(Type type)
        {
            if (tables.TryGetValue(type, out Table table))
                return table;
            table = new Table(type);
            tables[type] = table;
            if (unread.TryGetValue(type.Name, out JArray saved))
            {
                unread.Remove(type.Name);
                // Values first, then links, which may read other classes that link back to this one.
                var links = new List<Tuple<RealmObject, PropertyInfo, JToken>>();
                foreach (JObject json in saved)
                {
                    var obj = (RealmObject)Activator.CreateInstance(type);
                    foreach (PropertyInfo p in table.Properties)
                    {
                        if (!json.TryGetValue(Table.StoredName(p), out JToken value))
                            continue;
                        if (table.Links.Contains(p))
                            links.Add(Tuple.Create(obj, p, value));
                        else if (value.Type != JTokenType.Null)
                            p.SetValue(obj, value.ToObject(p.PropertyType));
                        else if (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null)
                            p.SetValue(obj, null);
                    }
                    table.Put(obj, this);
                }
                foreach (var link in links)
                {
                    RealmObject linked = null;
                    string key = KeyString(((JValue)link.Item3).Value);
                    if (key != null)
                        TableOf(link.Item2.PropertyType).ByKey.TryGetValue(key, out linked);
                    link.Item2.SetValue(link.Item1, linked);
                }
            }
            return table;
        }

        internal RealmObject Find(Type type, string key)
        {
            TableOf(type).ByKey.TryGetValue(key ?? "", out RealmObject obj);
            return obj;
        }

        internal RealmObject Add(RealmObject obj, bool update)
        {
            // An object managed by another realm's store is added here too. Realm instead throws
            // when Add is given an object that another realm manages.
            if (obj.Store == this)
                return obj;
            Table table = TableOf(obj.GetType());
            string key = table.KeyOf(obj);
            if (key != null && table.ByKey.TryGetValue(key, out RealmObject existing))
            {
                // A duplicate key throws a plain RealmException here. Realm throws
                // RealmDuplicatePrimaryKeyValueException, a subclass, so a catch for that subclass
                // will not fire.
                if (!update)
                    throw new RealmException("An object of class " + table.Type.Name + " with primary key " + key + " is already in the realm.");
                foreach (PropertyInfo p in table.Properties)
                    p.SetValue(existing, p.GetValue(obj));
                obj = existing;
            }
            else
                table.Put(obj, this);
            foreach (PropertyInfo link in table.Links)
                if (link.GetValue(obj) is RealmObject linked && linked.Store != this)
                    Add(linked, update);
            return obj;
        }

        // Links to a removed object become null.
        internal void Remove(RealmObject obj)
        {
            if (obj.Store != this)
                return;
            Table table = tables[obj.GetType()];
            table.Items.RemoveAll(o => ReferenceEquals(o, obj));
            string key = table.KeyOf(obj);
            if (key != null)
                table.ByKey.Remove(key);
            obj.Store = null;
            foreach (Table other in tables.Values)
                foreach (PropertyInfo link in other.Links)
                    if (link.PropertyType.IsInstanceOfType(obj))
                        foreach (RealmObject o in other.Items)
                            if (ReferenceEquals(link.GetValue(o), obj))
                                link.SetValue(o, null);
        }

        internal void Clear()
        {
            foreach (Table table in tables.Values)
                foreach (RealmObject obj in table.Items)
                    obj.Store = null;
            tables.Clear();
            unread.Clear();
        }

        // Raised after each commit, for the results that lists are bound to.
        internal event Action Committed;

        // Tells what a commit changed, as Realm does after a write: PropertyChanged of each changed
        // member, then the results; on the thread's loop when it has one.
        internal void Notify(Snapshot before)
        {
            var changed = new List<Tuple<RealmObject, string>>();
            foreach (var saved in before.Tables)
                for (int i = 0; i < saved.Item2.Length; i++)
                    for (int j = 0; j < saved.Item1.Properties.Length; j++)
                        if (!Equals(saved.Item1.Properties[j].GetValue(saved.Item2[i]), saved.Item3[i][j]))
                            changed.Add(Tuple.Create(saved.Item2[i], saved.Item1.Properties[j].Name));
            Action tell = () =>
            {
                foreach (var c in changed)
                    c.Item1.Changed(c.Item2);
                Committed?.Invoke();
            };
            if (SynchronizationContext.Current != null)
                SynchronizationContext.Current.Post(_ => tell(), null);
            else
                tell();
        }

        internal sealed class Snapshot
        {
            internal Dictionary<string, JArray> Unread;
            internal List<Tuple<Table, RealmObject[], object[][]>> Tables;
        }

        internal Snapshot TakeSnapshot()
        {
            return new Snapshot
            {
                Unread = new Dictionary<string, JArray>(unread),
                Tables = tables.Values.Select(t => Tuple.Create(t, t.Items.ToArray(),
                    t.Items.Select(o => t.Properties.Select(p => p.GetValue(o)).ToArray()).ToArray())).ToList()
            };
        }

        internal void RollBack(Snapshot snapshot)
        {
            Clear();
            unread = snapshot.Unread;
            foreach (var saved in snapshot.Tables)
            {
                Table table = saved.Item1;
                table.Items.Clear();
                table.ByKey.Clear();
                for (int i = 0; i < saved.Item2.Length; i++)
                {
                    for (int j = 0; j < table.Properties.Length; j++)
                        table.Properties[j].SetValue(saved.Item2[i], saved.Item3[i][j]);
                    table.Put(saved.Item2[i], this);
                }
                tables[table.Type] = table;
            }
        }

        internal static string KeyString(object key)
        {
            return key == null ? null : Convert.ToString(key, CultureInfo.InvariantCulture);
        }
    }

    // The objects of one class. Its persisted members are the auto-properties with get and set.
    internal sealed class Table
    {
        internal readonly Type Type;
        internal readonly PropertyInfo Key;
        internal readonly PropertyInfo[] Properties;
        internal readonly PropertyInfo[] Links;
        internal readonly List<RealmObject> Items = new List<RealmObject>();
        internal readonly Dictionary<string, RealmObject> ByKey = new Dictionary<string, RealmObject>();

        internal Table(Type type)
        {
            Type = type;
            // Only properties with both a public getter and a setter are kept. A get-only IList of
            // objects, Realm's to-many form, is therefore neither read nor saved here, unlike in
            // Realm.
            Properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod() != null
                    && p.DeclaringType.GetField("<" + p.Name + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance) != null)
                .ToArray();
            Links = Properties.Where(p => typeof(RealmObject).IsAssignableFrom(p.PropertyType)).ToArray();
            Key = KeyProperty(type);
        }

        internal static PropertyInfo KeyProperty(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));
        }

        internal static string StoredName(PropertyInfo p)
        {
            return p.GetCustomAttribute<MapToAttribute>()?.Mapping ?? p.Name;
        }

        internal string KeyOf(RealmObject obj)
        {
            return Key == null ? null : Store.KeyString(Key.GetValue(obj));
        }

        internal void Put(RealmObject obj, Store store)
        {
            Items.Add(obj);
            string key = KeyOf(obj);
            if (key != null)
                ByKey[key] = obj;
            obj.Store = store;
        }

        // Values as JSON; a link as the linked object's primary key.
        internal JObject ToJson(RealmObject obj)
        {
            var json = new JObject();
            foreach (PropertyInfo p in Properties)
            {
                object value = p.GetValue(obj);
                if (value is RealmObject linked)
                    value = KeyProperty(linked.GetType())?.GetValue(linked);
                json[StoredName(p)] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            return json;
        }
    }
}

// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): the base class of the models and the
// attributes they carry. No weaving: setters are plain, and PropertyChanged is raised only through
// RaisePropertyChanged.
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Realms
{
    public class RealmObject : INotifyPropertyChanged, IComparable
    {
        // The realm's objects this one belongs to; null while unmanaged.
        internal Store Store;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            OnPropertyChanged(propertyName);
        }

        internal void Changed(string propertyName) => RaisePropertyChanged(propertyName);

        // Ordering by a link orders by the linked objects' primary keys.
        int IComparable.CompareTo(object obj)
        {
            if (!(obj is RealmObject other))
                return 1;
            return Comparer.DefaultInvariant.Compare(Table.KeyProperty(GetType())?.GetValue(this),
                Table.KeyProperty(other.GetType())?.GetValue(other));
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MapToAttribute : Attribute
    {
        public MapToAttribute(string mapping)
        {
            Mapping = mapping;
        }

        public string Mapping { get; }
    }
}

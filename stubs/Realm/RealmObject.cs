// Stand-in for Realm .NET 10.x (stubs/Realm, see README.md): the base class of the models and the
// attributes they carry. No weaving: setters are plain, and PropertyChanged is raised only through
// RaisePropertyChanged. As in Realm, a data binding's write to a managed object's property runs in
// its own write transaction (Forms asks IReflectableType for the properties it binds).
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Realms
{
    public class RealmObject : INotifyPropertyChanged, IComparable, IReflectableType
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

        TypeInfo IReflectableType.GetTypeInfo() => new BoundType(GetType());

        // The model's type as a binding sees it: its properties' setters write in a transaction.
        sealed class BoundType : TypeDelegator
        {
            internal BoundType(Type type) : base(type)
            {
            }

            public override PropertyInfo GetDeclaredProperty(string name)
            {
                PropertyInfo property = typeImpl.GetTypeInfo().GetDeclaredProperty(name);
                return property?.SetMethod == null ? property : new BoundProperty(property);
            }
        }

        sealed class BoundProperty : PropertyInfo
        {
            readonly PropertyInfo property;

            internal BoundProperty(PropertyInfo property)
            {
                this.property = property;
            }

            public override MethodInfo SetMethod => new BoundSetter(property.SetMethod);
            public override MethodInfo GetSetMethod(bool nonPublic) => SetMethod;
            public override MethodInfo GetGetMethod(bool nonPublic) => property.GetGetMethod(nonPublic);
            public override MethodInfo[] GetAccessors(bool nonPublic) => property.GetAccessors(nonPublic);
            public override ParameterInfo[] GetIndexParameters() => property.GetIndexParameters();
            public override PropertyAttributes Attributes => property.Attributes;
            public override bool CanRead => property.CanRead;
            public override bool CanWrite => property.CanWrite;
            public override Type PropertyType => property.PropertyType;
            public override Type DeclaringType => property.DeclaringType;
            public override Type ReflectedType => property.ReflectedType;
            public override string Name => property.Name;
            public override object[] GetCustomAttributes(bool inherit) => property.GetCustomAttributes(inherit);
            public override object[] GetCustomAttributes(Type attributeType, bool inherit) => property.GetCustomAttributes(attributeType, inherit);
            public override bool IsDefined(Type attributeType, bool inherit) => property.IsDefined(attributeType, inherit);

            public override object GetValue(object obj, BindingFlags invokeAttr, Binder binder, object[] index, CultureInfo culture) =>
                property.GetValue(obj, invokeAttr, binder, index, culture);

            public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, object[] index, CultureInfo culture) =>
                SetMethod.Invoke(obj, invokeAttr, binder, new[] { value }, culture);
        }

        sealed class BoundSetter : MethodInfo
        {
            readonly MethodInfo setter;

            internal BoundSetter(MethodInfo setter)
            {
                this.setter = setter;
            }

            public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture)
            {
                Store store = (obj as RealmObject)?.Store;
                if (store == null)
                    return setter.Invoke(obj, invokeAttr, binder, parameters, culture);
                using (var transaction = new Transaction(store))
                {
                    setter.Invoke(obj, invokeAttr, binder, parameters, culture);
                    transaction.Commit();
                }
                return null;
            }

            public override ParameterInfo[] GetParameters() => setter.GetParameters();
            public override MethodAttributes Attributes => setter.Attributes;
            public override MethodImplAttributes GetMethodImplementationFlags() => setter.GetMethodImplementationFlags();
            public override MethodInfo GetBaseDefinition() => setter.GetBaseDefinition();
            public override ICustomAttributeProvider ReturnTypeCustomAttributes => setter.ReturnTypeCustomAttributes;
            public override RuntimeMethodHandle MethodHandle => setter.MethodHandle;
            public override Type DeclaringType => setter.DeclaringType;
            public override Type ReflectedType => setter.ReflectedType;
            public override string Name => setter.Name;
            public override object[] GetCustomAttributes(bool inherit) => setter.GetCustomAttributes(inherit);
            public override object[] GetCustomAttributes(Type attributeType, bool inherit) => setter.GetCustomAttributes(attributeType, inherit);
            public override bool IsDefined(Type attributeType, bool inherit) => setter.IsDefined(attributeType, inherit);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// Store and Table never read this attribute, so a required property can hold null. Realm, by
    /// contrast, throws when a managed required property is set to null.
    /// </summary>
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

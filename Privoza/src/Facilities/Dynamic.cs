/*
 * Gives dynamic member access that reads and writes the runtime type's own public properties when
 * one matches the name, and falls back to the Store dictionary otherwise. TryGetMember,
 * TrySetMember and the indexer all pass names through NormalizeKey, which subclasses can override.
 * A missing key reads as an empty string, not null. As<T> copies values by property name into a
 * new T through PropertySetter.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace Privoza.Facilities
{
    public class Dynamic : DynamicObject
    {
        public IDictionary<string, object> Store = new Dictionary<string, object>();

        public bool HasDeclaredProperty(string name)
            => GetType().GetProperties().Any(p => NormalizeKey(p.Name).Equals(NormalizeKey(name)));

        public object GetDeclaredProperty(string name)
            => GetType().GetProperty(NormalizeKey(name))?.GetValue(this);

        public void SetDeclaredProperty(string name, object value)
            => GetType().GetProperty(NormalizeKey(name))?.SetValue(this, value);

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[NormalizeKey(binder.Name)];
            // Always reports success, so an unknown member does not raise a binder error.
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[NormalizeKey(binder.Name)] = value;
            return true;
        }

        public object this[string name]
        {
            get
            {
                var key = NormalizeKey(name);
                if (HasDeclaredProperty(key)) return GetDeclaredProperty(key);
                return Store != null && Store.ContainsKey(key) ? Store[key] : string.Empty;
            }
            set
            {
                var key = NormalizeKey(name);
                if (HasDeclaredProperty(key)) SetDeclaredProperty(key, value);
                else Store[key] = value;
            }
        }

        /// <summary>
        /// Returns the key unchanged; subclasses override it to map names before every lookup.
        /// </summary>
        public virtual string NormalizeKey(string key)
            => key;

        /// <summary>
        /// Skips null, DBNull and blank values, so the property keeps its default. It converts
        /// values to enum members for enum properties and long to int for Int32 properties; a long
        /// outside int range makes int.Parse throw.
        /// </summary>
        public virtual void PropertySetter(object obj, PropertyInfo propertyInfo, object value)
        {
            if (value == null || value is System.DBNull || string.IsNullOrWhiteSpace(value.ToString())) return;
            if (propertyInfo.PropertyType.IsEnum)
                propertyInfo.SetValue(obj, System.Enum.ToObject(propertyInfo.PropertyType, value));
            else if (value is long && propertyInfo.PropertyType.Name == "Int32")
                propertyInfo.SetValue(obj, int.Parse(value.ToString()));
            else
                propertyInfo.SetValue(obj, value);
        }

        public T As<T>() where T : new()
        {
            T result = new T();
            foreach (PropertyInfo p in typeof(T).GetProperties())
            {
                // A property that fails is skipped and keeps its default, so one bad value does
                // not stop the copy.
                try
                {
                    var value = this[p.Name];
                    PropertySetter(result, p, value);
                }
                catch (System.Exception) { }
            }
            return result;
        }
    }
}

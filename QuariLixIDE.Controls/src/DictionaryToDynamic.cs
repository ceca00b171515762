using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Dynamic;
using JaldeMex.ValraRio.Services.Annotations;
using JaldeMex.Common.ThrowHelper;

namespace JaldeMex.ValraRio.Controls
{
    /// <summary>
    /// Provide a dynamic object wrapper around a dictionary
    /// </summary>
    public class DictionaryToDynamic : DynamicObject, INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> dictionary;

        public DictionaryToDynamic(Dictionary<string, object> dictionary)
        {
            // Null and empty dictionaries are both rejected.
            ThrowHelper.ThrowIfArgumentNullOrEmpty(dictionary, "dictionary");

            this.dictionary = dictionary;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public object this[string index]
        {
            get
            {
                object returnValue;
                // A missing key gives null, not an exception.
                dictionary.TryGetValue(index, out returnValue);
                return returnValue;
            }
        }

        public string GetPropertyNameForValue(object value)
        {
            // The value is matched with Equals. With duplicate values, the first key found in
            // enumeration order wins.
            if (!dictionary.ContainsValue(value))
                return null;

            return dictionary.First(kvp => Equals(value, kvp.Value)).Key;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return dictionary.Keys;
        }

        /// <summary>
        /// Implements a get accessor to support binding
        /// </summary>
        /// <param name="binder">Describes the get operation</param>
        /// <param name="result">Gets value of the member</param>
        /// <returns>True if value exists</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // False for a missing key makes the dynamic binder report that the member is not
            // found.
            return dictionary.TryGetValue(binder.Name, out result);
        }

        /// <summary>
        /// Implements a set accessor to support two-way binding
        /// </summary>
        /// <param name="binder">Describes the set operation</param>
        /// <param name="value">Gets value of the member</param>
        /// <returns>True if value exists</returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Reference comparison on object, so equal boxed values still count as a change. The
            // indexer throws for unknown names, so only existing keys can be set.
            if (dictionary[binder.Name] == value)
            {
                return true;
            }

            dictionary[binder.Name] = value;
            OnPropertyChanged(binder.Name);
            return true;
        }

        /// <summary>
        /// Invoked when a property value changes.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

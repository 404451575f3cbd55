// Stands in for WMI (the package Microsoft.Management.Infrastructure): the properties of an instance, by name.
using System.Collections.Generic;

namespace Microsoft.Management.Infrastructure.Generic
{
    public class CimKeyedCollection<T> where T : class
    {
        private readonly IDictionary<string, T> _items;

        internal CimKeyedCollection(IDictionary<string, T> pItems)
        {
            _items = pItems;
        }

        public T this[string pKey]
        {
            get
            {
                T item;
                return _items.TryGetValue(pKey, out item) ? item : null;
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy.Collection.Utils
{
    [ComVisible(true)]
    public static class EnumerableUtils
    {
        /// <summary>
        /// Returns defaultValue when data is null or empty, when the index is out of range, or when
        /// the element at index is null.
        /// </summary>
        public static T GetEnumerableValue<T>(this IEnumerable<object> data, int index, T defaultValue = default(T))
        {
            if (data != null && data.Count() > 0)
            {
                // ElementAtOrDefault yields null rather than throwing for an out-of-range index,
                // so that case falls through to defaultValue before any cast.
                object element = data?.ElementAtOrDefault(index);
                if (element != null)
                    return (T)element;
            }
            return defaultValue;
        }
    }
}

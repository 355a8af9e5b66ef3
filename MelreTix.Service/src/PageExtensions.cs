using System.Collections.Generic;
using System.Linq;

namespace MelreTix.Service
{
    /// <summary>
    /// Grid paging as the clients send it: start is a row offset and count the number of rows,
    /// not a page number. Being in this namespace, it is found before the page-number Page of
    /// System.Linq.Dynamic.Core.
    /// </summary>
    internal static class PageExtensions
    {
        public static IEnumerable<T> Page<T>(this IEnumerable<T> source, int start, int count)
        {
            return source.Skip(start).Take(count);
        }
    }
}

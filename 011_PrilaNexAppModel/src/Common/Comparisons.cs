using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel
{
    public static class Comparisons
    {
        /// <summary>The text without the prefix when it starts with it (ignoring case), else the text as it is.</summary>
        public static string RemovePrefix(this string str, string prefix)
        {
            if (str == null || string.IsNullOrEmpty(prefix) || !str.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return str;
            return str.Substring(prefix.Length);
        }

        /// <summary>The text without the suffix when it ends with it (ignoring case), else the text as it is.</summary>
        public static string RemoveSuffix(this string str, string suffix)
        {
            if (str == null || string.IsNullOrEmpty(suffix) || !str.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return str;
            return str.Substring(0, str.Length - suffix.Length);
        }

        /// <summary>The index of the first item that matches, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> match)
        {
            int i = 0;
            foreach (var item in items)
            {
                if (match(item))
                    return i;
                i++;
            }
            return -1;
        }

        /// <summary>Removes the items that match; returns how many were removed.</summary>
        public static int RemoveWhere<T>(this IList<T> items, Func<T, bool> match)
        {
            int removed = 0;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (match(items[i]))
                {
                    items.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public static T Max<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) >= 0 ? a : b;

        /// <summary>The index of the last item that matches, or -1.</summary>
        public static int LastIndexOf<T>(this IEnumerable<T> items, Func<T, bool> match)
        {
            int i = 0, found = -1;
            foreach (var item in items)
            {
                if (match(item))
                    found = i;
                i++;
            }
            return found;
        }
    }

    public static partial class StringUtils
    {
        public static string EnsureNotNull(string str) => str ?? "";

        /// <summary>The id a file is named by: "1234.xlsx" (or a path to it) gives 1234.</summary>
        public static long GetIdNoExt(this string fileName)
            => long.Parse(System.IO.Path.GetFileNameWithoutExtension(fileName), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Items are equal when the keys the delegate takes from them are equal.</summary>
    public class DelegateEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        readonly Func<T, TKey> key;

        public DelegateEqualityComparer(Func<T, TKey> key)
        {
            this.key = key;
        }

        public bool Equals(T x, T y) => EqualityComparer<TKey>.Default.Equals(key(x), key(y));

        public int GetHashCode(T obj) => EqualityComparer<TKey>.Default.GetHashCode(key(obj));
    }

    public static class TypeExtensions
    {
        /// <summary>The table column type of a .NET type as the dialects' DbType gives it.</summary>
        public static TableColumnType ToColumnType(this Type type)
        {
            if (type == typeof(bool)) return TableColumnType.Boolean;
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return TableColumnType.Int;
            if (type == typeof(long)) return TableColumnType.Int64;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return TableColumnType.Double;
            if (type == typeof(DateTime)) return TableColumnType.DateTime;
            return TableColumnType.String;
        }
    }
}

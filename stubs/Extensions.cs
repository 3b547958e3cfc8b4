// Stand-in for the maker's tools library (Extensions): the extension methods the library calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Obdetra
{
    public static class Extensions
    {
        public static int ClampCeil(this int Value, int Ceiling)
        {
            return Math.Min(Value, Ceiling);
        }

        public static TValue TryGetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> Dictionary, TKey Key, TValue Default = default(TValue))
        {
            TValue value;
            return Dictionary.TryGetValue(Key, out value) ? value : Default;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> Source) where T : class
        {
            return Source.Where(x => x != null);
        }

        public static void AddFromSource<T>(this List<T> List, IEnumerable<T> Source)
        {
            List.AddRange(Source);
        }

        public static string ToStringInvariant(this object Obj)
        {
            return Convert.ToString(Obj, CultureInfo.InvariantCulture);
        }

        public static bool Contains(this string Text, string Value, bool caseSensitive)
        {
            return Text.Contains(Value, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        public static string ToJSON(this object Obj)
        {
            return JsonConvert.SerializeObject(Obj);
        }

        /// <summary>Decimal text, surrounding white space ignored.</summary>
        public static byte ParseToByte(this string Text)
        {
            return byte.Parse(Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}

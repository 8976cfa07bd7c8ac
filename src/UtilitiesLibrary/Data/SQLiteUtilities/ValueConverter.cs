/*
 * Converts a raw database value to a requested type T, falling back to a default value. ChangeType
 * tries its routes in a fixed order: null or DBNull gives the default, and a value that already is
 * T, or fits T's underlying type, is cast. Otherwise enums go through Enum.ToObject, then the
 * per-type converter table built once in the static constructor is tried, and finally
 * Convert.ChangeType handles any other IConvertible value.
 */
using System;
using System.Collections.Generic;

namespace UtilitiesLibrary.Data.SQLiteUtilities
{
    public class ValueConverter
    {
        private static readonly Dictionary<Type, Func<object, object>> convertTypes;

        static ValueConverter()
        {
            convertTypes = new Dictionary<Type, Func<object, object>>();
            convertTypes.Add(typeof(object), v => Convert.ChangeType(v, typeof(object)));
            // Strings are matched by text: "1" or "true" in any case give true, and every other
            // string, such as "yes" or "0", gives false. Non-strings go through Convert, so 0L
            // becomes false.
            convertTypes.Add(typeof(bool), v => {
                var s = v as string;
                return s != null
                    ? "1".Equals(s, StringComparison.InvariantCultureIgnoreCase) || "true".Equals(s, StringComparison.InvariantCultureIgnoreCase)
                    : Convert.ChangeType(v, typeof(bool));
            });
            convertTypes.Add(typeof(char), v => Convert.ChangeType(v, typeof(char)));
            convertTypes.Add(typeof(sbyte), v => Convert.ChangeType(v, typeof(sbyte)));
            convertTypes.Add(typeof(byte), v => Convert.ChangeType(v, typeof(byte)));
            convertTypes.Add(typeof(short), v => Convert.ChangeType(v, typeof(short)));
            convertTypes.Add(typeof(ushort), v => Convert.ChangeType(v, typeof(ushort)));
            convertTypes.Add(typeof(int), v => Convert.ChangeType(v, typeof(int)));
            convertTypes.Add(typeof(uint), v => Convert.ChangeType(v, typeof(uint)));
            convertTypes.Add(typeof(long), v => Convert.ChangeType(v, typeof(long)));
            convertTypes.Add(typeof(ulong), v => Convert.ChangeType(v, typeof(ulong)));
            convertTypes.Add(typeof(float), v => Convert.ChangeType(v, typeof(float)));
            convertTypes.Add(typeof(double), v => Convert.ChangeType(v, typeof(double)));
            convertTypes.Add(typeof(decimal), v => Convert.ChangeType(v, typeof(decimal)));
            convertTypes.Add(typeof(DateTime), v => Convert.ChangeType(v, typeof(DateTime)));
            convertTypes.Add(typeof(string), v => v == null ? null : v.ToString());
            // Accepts byte arrays and GUID strings. Null, an empty string or any other type gives
            // Guid.Empty.
            convertTypes.Add(typeof(Guid), v =>
            {
                if (v != null)
                {
                    if (v is byte[])
                    {
                        return new Guid(v as byte[]);
                    }
                    else if (v is string && !string.IsNullOrEmpty(v as string))
                    {
                        return new Guid(v as string);
                    }
                }

                return Guid.Empty;

            });
        }

        public static T ChangeType<T>(object value, T defaultValue = default(T))
        {
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            else if (value is T)
            {
                return (T)value;
            }
            else
            {
                Type t = typeof(T);
                // Nullable targets are converted as their underlying type, and the boxed result
                // then unboxes into T: ChangeType<int?>(5L) converts 5L to int and returns 5.
                Type u = Nullable.GetUnderlyingType(t);

                if (u != null)
                {
                    t = u;
                }

                if (t.IsAssignableFrom(value.GetType()))
                {
                    return (T)value;
                }
                else if (t.IsEnum)
                {
                    // Enum.ToObject takes integral values, so 2L becomes the member whose value is
                    // 2. A string value throws here rather than being parsed.
                    return (T)Enum.ToObject(t, value);
                }
                else if (convertTypes.ContainsKey(t))
                {
                    // Table conversions can throw: 3000000000L to int raises an OverflowException,
                    // and a non-numeric string to int raises a FormatException.
                    return (T)convertTypes[t](value);
                }
                else if (value is IConvertible)
                {
                    return (T)Convert.ChangeType(value, t);
                }
                else
                {
                    // A value that is not assignable, not IConvertible and has no table entry,
                    // such as a byte[] requested as TimeSpan, returns defaultValue without an
                    // error.
                    return defaultValue;
                }
            }
        }
    }
}

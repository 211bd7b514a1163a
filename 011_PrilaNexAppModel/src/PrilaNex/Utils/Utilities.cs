/*
 * Static helpers for hex and URL-safe Base64 conversion, case-insensitive regex building with a
 * fallback pattern, exception formatting, dictionary lookups with defaults, file sharing error
 * checks and async line reading. The exception formatters walk the InnerException chain.
 * ToDetailedString calls AddExceptionSpecificDetails at each level, which calls back into
 * ToDetailedString for loader exceptions. StringLogger wraps ToDetailedString as a log delegate
 * writing into a caller's StringBuilder. Apart from two constants, the class holds no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
namespace PrilaNex.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// Win32 sharing and lock violation codes, compared in IsFileSharingException against the
        /// low 16 bits of an HResult.
        /// </summary>
        private const long ERROR_SHARING_VIOLATION = 0x20;
        private const long ERROR_LOCK_VIOLATION = 0x21;

        /// <summary>
        /// Expects two uppercase hex digits per byte; halving the length drops a trailing odd
        /// character, so "ABC" gives one byte, 0xAB.
        /// </summary>
        public static byte[] ParseHexString(string s)
        {
            var result = new byte[s.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                // Digit trace: 'F' gives 5, then 5 + 10 = 15; '3' gives -14, the sign shift yields
                // -1 so 7 more is added, and -14 + 17 = 3.
                int val = s[i * 2] - 'A';
                val += 10 + ((val >> 31) & 7); // If val<0 (val>>31 is -1) then add (-'A' + 10 + 7) else add (-'A' + 10 + 0).
                int val2 = s[(i * 2) + 1] - 'A'; // Do the same for the second Hex digit...
                val2 += 10 + ((val2 >> 31) & 7);
                // For 'F','3' this gives 15 << 4 | 3 = 0xF3.
                result[i] = (byte)((val2 & 0xf) | (val << 4));
            }

            return result;
        }

        /// <summary>
        /// Writes uppercase hex, high nibble first; a null array gives an empty string rather than
        /// throwing.
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
                return "";

            var result = new char[bytes.Length * 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                int val = bytes[i] >> 4;
                // 55 is 'A' minus 10; below 10 the sign shift of val - 10 gives -1, masked to -7,
                // so 11 gives 66 ('B') and 3 gives 51 ('3').
                result[i * 2] = (char)(55 + val + (((val - 10) >> 31) & -7));
                val = bytes[i] & 0xF;
                result[(i * 2) + 1] = (char)(55 + val + (((val - 10) >> 31) & -7));
            }
            return new string(result);
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            // A null collection counts as empty, so callers need no separate null check.
            return collection == null || collection.Count == 0;
        }

        public static Regex CreateFullCaseInsensitiveRegex(string regex, string defaultRegex)
        {
            // A null or empty pattern falls back to defaultRegex.
            if (string.IsNullOrEmpty(regex))
            {
                regex = defaultRegex;
            }
            // Anchors the pattern so it must match the whole input. A pattern with alternation,
            // such as "a|b", becomes "^(?:a|b)$", which anchors every branch.
            regex = "^(?:" + regex + ")$";
            return new Regex(regex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Unlike the full variant, the pattern is not anchored, so it matches anywhere inside the
        /// input.
        /// </summary>
        public static Regex CreateCaseInsensitiveRegex(string regex, string defaultRegex)
        {
            if (string.IsNullOrEmpty(regex))
            {
                regex = defaultRegex;
            }
            return new Regex(regex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// One line per exception in the InnerException chain, outermost first, after the optional
        /// message; no stack traces.
        /// </summary>
        public static string FullMessage(this Exception exception, string message = null)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(message))
            {
                sb.Append(message);
            }
            while (exception != null)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(exception.GetType().FullName + ": " + exception.Message);
                exception = exception.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds stack traces and extra details at each level of the chain; a null exception with a
        /// message gives just the message.
        /// </summary>
        public static string ToDetailedString(this Exception exception, string message = null)
        {
            StringBuilder sb = new StringBuilder();
            if (message != null)
            {
                sb.Append(message);
                // No newline follows the message, so the first exception line continues after this
                // separator.
                if (exception != null)
                    sb.Append(". Additional details: ");
            }
            while (exception != null)
            {
                sb.AppendLine(exception.GetType().FullName + ": " + exception.Message);
                sb.AppendLine("Stack Trace:");
                sb.AppendLine(exception.StackTrace);
                AddExceptionSpecificDetails(exception, sb);
                exception = exception.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// A utility method responsible for adding details of common known Exception to the
        /// Exception Report, such as the contents of Exceptions' Data dictionaries,
        /// </summary>
        /// <param name="exception">The exception to generate details for if supported.</param>
        /// <param name="sb">The StringBuilder to put the detailed message in.</param>
        private static void AddExceptionSpecificDetails(Exception exception, StringBuilder sb)
        {
            // The header is written once, and only when Data has at least one entry.
            if (exception.Data != null)
            {
                bool hasAddedData = false;
                foreach (DictionaryEntry item in exception.Data)
                {
                    if (!hasAddedData)
                    {
                        sb.AppendLine("Exception Data:");
                        hasAddedData = true;
                    }
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0}:{1}", item.Key, item.Value)
                        .AppendLine();
                }
            }
            var typeLoadException = exception as ReflectionTypeLoadException;
            if (typeLoadException != null && typeLoadException.LoaderExceptions != null)
            {
                sb.AppendLine("Loader Exceptions:");
                foreach (var subException in typeLoadException.LoaderExceptions)
                {
                    // A null loader exception adds nothing, because the loop in ToDetailedString
                    // does not run for it.
                    sb.Append(subException.ToDetailedString());
                }
            }
        }

        /// <summary>
        /// Swaps '/' and '+' for '_' and '-' but keeps '=' padding; ParseUrlSafeBase64 reverses the
        /// swap before decoding.
        /// </summary>
        public static string ToUrlSafeBase64(this string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).Replace("/", "_").Replace("+", "-");
        }

        public static string ParseUrlSafeBase64(this string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.Replace("_", "/").Replace("-", "+")));
        }

        public static bool IsFileSharingException(this IOException ex)
        {
            // An HResult built from a Win32 error keeps that code in its low 16 bits.
            var errorCode = ex.HResult & 0xFFFF;
            return errorCode == ERROR_SHARING_VIOLATION || errorCode == ERROR_LOCK_VIOLATION;
        }

        public static AppModel.LogExceptionDelegate StringLogger(StringBuilder sb)
        {
            // Severity is ignored; each call appends the detailed text and a newline to the shared
            // builder.
            return (severity, exception, message) => sb.AppendLine(exception.ToDetailedString(message));
        }

        /// <summary>
        /// On a miss TryGetValue leaves default(TValue), so a missing key and a key holding the
        /// default look the same.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
        {
            TValue value = default;
            dict.TryGetValue(key, out value);
            return value;
        }
        /// <summary>
        /// A stored default value is returned as is; defaultValue is used only when the key is
        /// absent.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue)
        {
            if (dict.TryGetValue(key, out var value))
            {
                return value;
            }
            else
            {
                return defaultValue;
            }
        }

        // Reads lines asynchronously and releases handle when enumeration finishes.
        public static async IAsyncEnumerable<string> ReadLinesAsync(string path)
        {
            using var reader = new StreamReader(path); // async-lived stream; disposed when enumeration ends
            // The empty property pattern matches any non-null line, so the loop ends when
            // ReadLineAsync returns null at end of file, while blank lines still come through as
            // "".
            while (await reader.ReadLineAsync() is { } line)
                yield return line;
        }
    }
}

/*
 * Small extension helpers: wrapping one item in a list, scaling a WPF point, testing a boxed value
 * for a numeric type, replacing a set of characters through a regex, and posting actions to a
 * SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;


namespace RENRIVAN.Common
{
    public static class GeneralExtensions
    {
        public static List<T> InList<T>(this T item)
        {
            return new List<T>() { item };
        }

        public static Point Scale(this Point p, double scale)
        {
            return new Point(p.X * scale, p.Y * scale);
        }

        // http://stackoverflow.com/questions/1749966/c-sharp-how-to-determine-whether-a-type-is-a-number-when-the-type-is-only-kno
        public static bool IsNumber(this object value)
        {
            // Only the eleven boxed numeric primitives count; char, bool and null all return
            // false.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        public static string RemoveIllegalChars(this string s, string illegal, string replacement)
        {
            if (!String.IsNullOrEmpty(illegal) && (replacement != null))
            {
                var regPat = @"[";
                foreach (char c in illegal)
                {
                    regPat += string.Format(@"\u{0:x4}", (int)c);
                }
                regPat += @"]";
                return Regex.Replace(s, regPat, replacement);
            }
            else
                return s;
        }

        /// <summary>
        /// Queues the action on the context without waiting for it.
        /// </summary>
        public static void Post(this SynchronizationContext context, Action action)
        {
            // The state parameter is ignored, so the action runs with no argument on the context's
            // own thread or queue.
            context.Post(_ => action(), null);
        }

        /// <summary>
        /// Queues the action with its typed state on the context without waiting for it.
        /// </summary>
        public static void Post<T>(this SynchronizationContext context, Action<T> action, T state)
        {
            // The state object is cast back to T when the context runs the callback.
            context.Post(s => action((T)s), state);
        }

    }
}

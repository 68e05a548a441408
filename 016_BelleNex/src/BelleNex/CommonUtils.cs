using System;
using System.Management;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BelleNex
{
    public static class CommonUtils
    {
        /// <summary>
        /// Runs 'what' once after 'when'. A null tag makes a one-shot call that can't be cancelled
        /// or replaced; a non-null tag debounces, so each new call with the same tag restarts the
        /// wait and replaces the callback.
        /// </summary>
        public static void DoInAWhile(object tag, TimeSpan when, Action<object> what, SynchronizationContext context)
        {
            // When it fires it will run 'what' on the specified synchronization context.
            if (context == null) { context = AsyncOperationManager.SynchronizationContext; }

            // A null tag with a null callback does nothing.
            if ((tag == null) && (what != null))
            {
                // The timer is kept in a static set until it fires, and the callback always gets null
                // instead of a tag.
                lock (_oneShotTimers)
                {
                    Timer oneShot = null;
                    oneShot = new Timer((o) => { lock (_oneShotTimers) { _oneShotTimers.Remove(oneShot); } oneShot.Dispose(); context.Post((_) => what(null), null); }, null, when, TimeSpan.FromMilliseconds(-1));
                    _oneShotTimers.Add(oneShot);
                }
            }

            if (tag != null)
            {
                DoInAWhileMemo dw = null;

                // A null callback with a tag cancels any pending call for that tag.
                if (what == null)
                {
                    lock (_doInAWhiles)
                    {
                        if (_doInAWhiles.TryGetValue(tag, out dw))
                        {
                            // Taking the memo out of the map first means a later call with the
                            // same tag starts a new memo instead of reviving this one.
                            _doInAWhiles.Remove(tag);
                        }
                    }
                    if (dw != null)
                    {
                        lock (dw)
                        {
                            // Clearing these fields under the memo's lock stops a timeout that is
                            // already running from posting or calling anything, because both of
                            // them read the fields under the same lock.
                            dw.Context = null;
                            dw.Timer.Change(-1, -1);
                            dw.What = null;
                            dw.Tag = null;
                        }
                    }
                }
                else
                {
                    lock (_doInAWhiles)
                    {
                        if (!_doInAWhiles.TryGetValue(tag, out dw))
                        {
                            // The memo is added under the dictionary lock, and its fields are set
                            // under its own lock afterwards, so the two locks are never held
                            // together.
                            _doInAWhiles.Add(tag, dw = new DoInAWhileMemo { Tag = tag });
                        }
                    }
                    lock (dw)
                    {
                        dw.Context = context;
                        dw.What = what;

                        if (dw.Timer == null)
                        {
                            dw.Timer = new Timer(DoInAWhileTimeout, dw, -1, -1);
                        }

                        // Rearming the existing timer moves the deadline forward, which is what
                        // makes repeated calls debounce.
                        dw.Timer.Change(when, TimeSpan.FromMilliseconds(-1));
                    }
                }
            }
        }

        public static void DoInAWhile(object tag, TimeSpan when, Action<object> what)
        {
            DoInAWhile(tag, when, what, null);
        }

        private static readonly Dictionary<object, DoInAWhileMemo> _doInAWhiles = new Dictionary<object, DoInAWhileMemo>();

        private static readonly HashSet<Timer> _oneShotTimers = new HashSet<Timer>();

        private class DoInAWhileMemo
        {
            public SynchronizationContext Context;
            public Timer Timer;
            public Action<object> What;
            public object Tag;

            public void CallWhat()
            {
                Action<object> what = null;
                object tag = null;

                // The fields are copied under the lock and the callback runs outside it, so a
                // callback that calls DoInAWhile for its own tag can't deadlock.
                lock (this) { what = What; tag = Tag; }

                if (what != null) { what(tag); }
            }
        }

        /// <summary>
        /// Timer callback, on a thread-pool thread. The entry is removed before posting, so a
        /// DoInAWhile call made from inside the callback adds a fresh memo.
        /// </summary>
        private static void DoInAWhileTimeout(object o)
        {
            DoInAWhileMemo dw = (DoInAWhileMemo)o;
            object tag = null;
            SynchronizationContext sc = null;

            lock (dw) { tag = dw.Tag; sc = dw.Context; }

            // A null tag means the call was cancelled, so nothing is removed here.
            if (tag != null)
            {
                lock (_doInAWhiles)
                {
                    _doInAWhiles.Remove(tag);
                }
            }
            if (sc != null)
            {
                // The memo is re-read in CallWhat, so a cancel that lands after this post but
                // before the posted work runs still suppresses the call.
                sc.Post((m) => { (m as DoInAWhileMemo).CallWhat(); }, dw);
            }
        }

        /// <summary>
        /// Compares strings for sorting in user-friendly order, so that e.g. "Camera 2" comes before "Camera 3" and "Camera 10" (instead of
        /// string comparison which has "Camera 3" < "Camera 10" < "Camera 2").
        /// </summary>
        /// <remarks>
        /// Compare strings 
        /// </remarks>
        /// <param name="s1">First string to compare, where null is allowed and always compares less than non-null</param>
        /// <param name="s2">Second string to compare, where null is allowed and always compares less than non-null</param>
        /// <returns>
        /// Negative value if s1 should come before s2.
        /// Zero value if s1 is equal to s2.
        /// Positive value if s1 should come after s2.
        /// </returns>
        public static int AlphanumCompare(string s1, string s2)
        {
            if (s1 == null && s2 == null) return 0;
            if (s1 == null) return -1;
            if (s2 == null) return 1;

            int len1 = s1.Length;
            int len2 = s2.Length;
            int marker1 = 0;
            int marker2 = 0;

            // Each pass takes one run of digits or one run of non-digits from each string and
            // compares the two runs.
            while (marker1 < len1 && marker2 < len2)
            {
                char ch1 = s1[marker1];
                char ch2 = s2[marker2];

                // Some buffers we can build up characters in for each chunk.
                char[] space1 = new char[len1];
                int loc1 = 0;
                char[] space2 = new char[len2];
                int loc2 = 0;

                do
                {
                    space1[loc1++] = ch1;
                    marker1++;

                    if (marker1 >= len1)
                    {
                        break;
                    }
                    ch1 = s1[marker1];
                }
                while (char.IsDigit(ch1) == char.IsDigit(space1[0]));

                do
                {
                    space2[loc2++] = ch2;
                    marker2++;

                    if (marker2 >= len2)
                    {
                        break;
                    }
                    ch2 = s2[marker2];
                }
                while (char.IsDigit(ch2) == char.IsDigit(space2[0]));

                // If we have collected numbers, compare them numerically.
                // Otherwise, if we have strings, compare them alphabetically.
                string str1 = new string(space1);
                string str2 = new string(space2);

                int result;

                // Digit runs are compared by length without leading zeros, then digit by digit.
                if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
                {
                    string thisNumericChunk = new string(space1, 0, loc1).TrimStart('0');
                    string thatNumericChunk = new string(space2, 0, loc2).TrimStart('0');
                    result = thisNumericChunk.Length != thatNumericChunk.Length
                        ? thisNumericChunk.Length.CompareTo(thatNumericChunk.Length)
                        : string.CompareOrdinal(thisNumericChunk, thatNumericChunk);
                }
                else
                {
                    // This is a culture-sensitive comparison. Both chunks carry '\0' padding to
                    // their own string's length, so the padding can take part in the result.
                    result = str1.CompareTo(str2);
                }

                if (result != 0)
                {
                    return result;
                }
            }
            // When every compared chunk matched, the shorter string sorts first. For example "a1"
            // against "a1b" gives 2 - 3 = -1.
            return len1 - len2;
        }
    }
}

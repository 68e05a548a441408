/*
 * Wraps a sequence so that enumerating it first checks that the wrapped database connection still
 * exists, and throws InvalidOperationException when its Connection is null. The Wrap extension
 * builds the wrapper. The small private class below traces how a using block around a lazily
 * enumerated iterator disposes its object before enumeration begins.
 */
using System;
using System.Collections.Generic;

namespace RENRIVAN.ImageDatabase.Utility
{
    public class ConnectionEnumerableWrap<T> : IEnumerable<T>
    {
        IWrappedDbConnection mConnection;
        IEnumerable<T> mEnumerable;

        public ConnectionEnumerableWrap(IEnumerable<T> enumerable, IWrappedDbConnection connection)
        {
            mEnumerable = enumerable;
            mConnection = connection;
        }

        /// <summary>
        /// As an iterator, the connection check runs on the first MoveNext, not when GetEnumerator
        /// is called. It runs only once per enumeration, so a connection closed midway is not
        /// caught here.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            if (mConnection.Connection == null)
            {
                throw new InvalidOperationException("Connection has been closed");
            }

            foreach (var item in this.mEnumerable)
            {
                yield return item;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public static class ConnectionEnumerableWrapStatic
    {
        public static ConnectionEnumerableWrap<T> Wrap<T>(this IEnumerable<T> en, IWrappedDbConnection cn) =>
            new ConnectionEnumerableWrap<T>(en, cn);
    }


    #region TryOutEnumerableWrap

    class TryOutEnumerableWrap
    {
        IEnumerable<int> Enumer(TestIObj test)
        {
            Console.WriteLine("Enumer start");
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    test.UseIt();
                    yield return i;
                }
            }
            finally
            {
                // Runs when the loop finishes or when the caller disposes the enumerator early.
                Console.WriteLine("Touching test final");
                test.UseIt();
            }
            Console.WriteLine("Enumer done");
        }

        IEnumerable<int> GetEnum()
        {
            // Enumer is lazy, so the using block disposes t as soon as GetEnum returns. "Dispose
            // testobj" therefore prints before "Enumer start", and every later UseIt call hits the
            // already disposed object.
            using (var t = new TestIObj())
            {
                return Enumer(t);
            }
        }

        void TestEnumerableDispose()
        {
            foreach (var i in GetEnum())
            {
                Console.WriteLine(i);
            }


        }

        private class TestIObj : IDisposable
        {
            internal void UseIt()
            {
                Console.WriteLine("Use testobj");
            }

            public void Dispose()
            {
                Console.WriteLine("Dispose testobj");
            }
        }
    }
    #endregion
}

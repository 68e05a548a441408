/*
 * Declares a disposable reader that returns successive typed result sets, either as one type or
 * combined from several types through a callback.
 */
using System;
using System.Collections.Generic;

namespace PetaPoco
{
    public interface IGridReader : IDisposable
    {
        IEnumerable<T> Read<T>();

        IEnumerable<TRet> Read<T1, T2, TRet>(Func<T1, T2, TRet> cb);

        IEnumerable<TRet> Read<T1, T2, T3, TRet>(Func<T1, T2, T3, TRet> cb);

        IEnumerable<TRet> Read<T1, T2, T3, T4, TRet>(Func<T1, T2, T3, T4, TRet> cb);

        IEnumerable<T1> Read<T1, T2>();

        IEnumerable<T1> Read<T1, T2, T3>();

        IEnumerable<T1> Read<T1, T2, T3, T4>();
    }
}

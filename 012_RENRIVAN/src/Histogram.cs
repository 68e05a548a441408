/*
 * Owns an unmanaged int buffer of histogram data that is released through NativeModule.delete.
 * Dispose frees it and suppresses finalization, and both branches of Dispose(bool) free the same
 * buffer.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    public unsafe class Histogram : IDisposable
    {
      public int GetNBins()
      {
        return mNBins;
      }

      private void FreeUnmanagedResources()
      {
        if (mVals != null)
        {
          NativeModule.delete(mVals, 4);
          // Clearing the pointer makes a repeated Dispose skip the delete, so the buffer is never
          // freed twice.
          mVals = null;
        }

        GC.KeepAlive(this);
      }

      [HandleProcessCorruptedStateExceptions]
      protected virtual void Dispose(
        [MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          this.FreeUnmanagedResources();
        }
        else
        {
          this.FreeUnmanagedResources();
        }
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
      }

      unsafe private int* mVals;
      private int mNBins;
      private int mNVals;
      private int mSize;
      private double mMinVal;
      private double mMaxVal;
    }
  }
}

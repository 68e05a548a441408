// Stand-in for the Media Foundation sink writer (IMFSinkWriter of mfreadwrite.dll) and
// MFStartup/MFShutdown (mfplat.dll). Video encoding is an OS service that is not rebuilt here: this
// writer checks the calls and their order as the real one does and keeps count of what it was
// given, but encodes nothing and writes no file.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The sink writer's state: the stream it was given and the samples written to it.
/// </summary>
public unsafe struct IMFSinkWriter
{
    public int StreamCount;
    public int InputTypeSet;
    public int Writing;
    public int Finalized;
    public uint Width;
    public uint Height;
    public long SampleCount;
    public ulong LastSampleEndHns;
}

public static unsafe class MF
{
    public const int S_OK = 0;
    public const int MF_E_INVALIDREQUEST = unchecked((int)0xC00D36B2);
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    private static int sStartups;

    public static int MFStartup()
    {
        sStartups++;
        return S_OK;
    }

    public static int MFShutdown()
    {
        if (sStartups == 0)
            return MF_E_INVALIDREQUEST;
        sStartups--;
        return S_OK;
    }

    public static int MFCreateSinkWriterFromURL(string url, IMFSinkWriter** writer)
    {
        if (sStartups == 0)
            return MF_E_INVALIDREQUEST;
        if (string.IsNullOrEmpty(url))
            return E_INVALIDARG;
        var w = (IMFSinkWriter*)Marshal.AllocHGlobal(sizeof(IMFSinkWriter));
        *w = default(IMFSinkWriter);
        *writer = w;
        return S_OK;
    }

    /// <summary>
    /// Adds the output video stream (subtype, frame size and rate, bit rate) and returns its index.
    /// </summary>
    public static int AddStream(IMFSinkWriter* writer, Guid subtype, uint width, uint height, uint fpsNum, uint fpsDenom, uint bitRate, uint* streamIndex)
    {
        if (writer->Writing != 0 || width == 0 || height == 0 || fpsNum == 0 || fpsDenom == 0)
            return writer->Writing != 0 ? MF_E_INVALIDREQUEST : E_INVALIDARG;
        writer->Width = width;
        writer->Height = height;
        *streamIndex = (uint)writer->StreamCount++;
        return S_OK;
    }

    public static int SetInputMediaType(IMFSinkWriter* writer, uint streamIndex, Guid subtype, uint width, uint height)
    {
        if (streamIndex >= writer->StreamCount || width != writer->Width || height != writer->Height)
            return E_INVALIDARG;
        writer->InputTypeSet = 1;
        return S_OK;
    }

    public static int BeginWriting(IMFSinkWriter* writer)
    {
        if (writer->StreamCount == 0 || writer->InputTypeSet == 0 || writer->Writing != 0)
            return MF_E_INVALIDREQUEST;
        writer->Writing = 1;
        return S_OK;
    }

    /// <summary>
    /// Takes one frame of the input type (height rows of width 32-bit pixels) at a time and duration
    /// in 100 ns units.
    /// </summary>
    public static int WriteSample(IMFSinkWriter* writer, uint streamIndex, byte* data, uint length, ulong timeHns, ulong durationHns)
    {
        if (writer->Writing == 0 || writer->Finalized != 0)
            return MF_E_INVALIDREQUEST;
        if (streamIndex >= writer->StreamCount || data == null || length < writer->Width * writer->Height * 4)
            return E_INVALIDARG;
        writer->SampleCount++;
        writer->LastSampleEndHns = timeHns + durationHns;
        return S_OK;
    }

    public static int Finalize(IMFSinkWriter* writer)
    {
        if (writer->Writing == 0 || writer->Finalized != 0)
            return MF_E_INVALIDREQUEST;
        writer->Finalized = 1;
        return S_OK;
    }

    public static void Release(IMFSinkWriter* writer)
    {
        Marshal.FreeHGlobal((IntPtr)writer);
    }
}

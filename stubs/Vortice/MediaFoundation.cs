// Stand-in for the Vortice.MediaFoundation package (not served): only the members VideoKodierer
// calls. MFStartup fails as on a Windows without Media Foundation, so VideoKodierer's
// constructor throws and the session falls back to JPEG.
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

public readonly struct Result
{
    public int Code { get; }
    public Result(int code) => Code = code;
    public void CheckError()
    {
        if (Code < 0) throw new COMException("Media Foundation: 0x" + Code.ToString("X8"), Code);
    }
}

public static class MediaFactory
{
    // E_NOTIMPL
    public static Result MFStartup() => new(unchecked((int)0x80004001));
    public static IMFMediaType MFCreateMediaType() => throw new NotSupportedException();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw new NotSupportedException();
    public static IMFSample MFCreateSample() => throw new NotSupportedException();
}

public class ComObject : IDisposable
{
    public void Dispose() { }
}

public sealed class IMFMediaType : ComObject
{
    public void Set<T>(Guid key, T value) => throw new NotSupportedException();
    public byte[] GetBlob(Guid key) => throw new NotSupportedException();
}

public sealed class IMFMediaBuffer : ComObject
{
    public int CurrentLength { get; set; }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw new NotSupportedException();
    public void Unlock() { }
}

public sealed class IMFSample : ComObject
{
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => throw new NotSupportedException();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw new NotSupportedException();
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IDisposable? Events;
}

public struct StreamInfo
{
    public int Flags;
    public int Size;
}

public enum TMessageType { NotifyBeginStreaming = 0x10000000, NotifyEndOfStream = 0x10000002, NotifyStartOfStream = 0x10000003 }

public sealed class IMFTransform : ComObject
{
    public IMFTransform(nint nativePointer) { }
    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw new NotSupportedException();
    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw new NotSupportedException();
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw new NotSupportedException();
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw new NotSupportedException();
    public StreamInfo GetOutputStreamInfo(int outputStreamID) => throw new NotSupportedException();
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw new NotSupportedException();
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw new NotSupportedException();
    public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) =>
        throw new NotSupportedException();
}

// Werte aus mfapi.h
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

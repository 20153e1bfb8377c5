/*
 * Decodes a video file through Media Foundation, one step at a time, for StreamWorker's loop: a
 * source reader gives the compressed samples of the first video stream in their native type, and a
 * decoder transform from MFTEnumEx turns them into pictures. The decoder's output is RGB32 when it
 * offers it, else NV12, and either is converted into a bottom-up RGBA frame of Width x Height.
 */
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Media.MediaFoundation;

namespace TelsaTix.Media;

/// <summary>
/// 视频源：Media Foundation 读取压缩样本，解码器 MFT 逐帧解码。
/// </summary>
internal sealed unsafe class VideoFrameSource : IDisposable
{
    private const uint FirstVideoStream = 0xFFFFFFFC;
    private const uint AllStreams = 0xFFFFFFFE;
    private const uint ReaderError = 0x1;
    private const uint ReaderEndOfStream = 0x2;
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;
    private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private bool _started;
    private IMFSourceReader* _reader;
    private IMFTransform* _decoder;
    /// <summary>The picture last pulled from the decoder; this object holds one reference.</summary>
    private IMFSample* _output;
    private bool _rgb32;
    /// <summary>Bytes a row of the decoder's output; negative for a bottom-up RGB32 picture.</summary>
    private int _stride;
    /// <summary>Rows of the decoder's output buffer, which may be padded beyond Height.</summary>
    private int _bufferHeight;

    public int Width { get; private set; }
    public int Height { get; private set; }

    private VideoFrameSource() { }

    public static VideoFrameSource Open(string path)
    {
        var source = new VideoFrameSource();
        try
        {
            source.OpenFile(path);
            return source;
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    private void OpenFile(string path)
    {
        PInvoke.MFStartup(PInvoke.MF_VERSION, 0).ThrowOnFailure();
        _started = true;
        IMFSourceReader* reader;
        PInvoke.MFCreateSourceReaderFromURL(path, null, &reader).ThrowOnFailure();
        _reader = reader;
        reader->SetStreamSelection(AllStreams, false).ThrowOnFailure();
        reader->SetStreamSelection(FirstVideoStream, true).ThrowOnFailure();
        IMFMediaType* native;
        reader->GetNativeMediaType(FirstVideoStream, 0, &native).ThrowOnFailure();
        try
        {
            // The native type as the current one makes the reader hand out compressed samples.
            reader->SetCurrentMediaType(FirstVideoStream, null, native).ThrowOnFailure();
            (Width, Height) = FrameSize(native);
            _decoder = CreateDecoder(SubtypeOf(native));
            _decoder->SetInputType(0, native, 0);
        }
        finally
        {
            native->Release();
        }
        ChooseOutputType();
        _decoder->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
        _decoder->ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
    }

    private static (int Width, int Height) FrameSize(IMFMediaType* type)
    {
        var key = MF_MT_FRAME_SIZE;
        ulong size;
        type->GetUINT64(&key, &size).ThrowOnFailure();
        // The width is packed into the high 32 bits and the height into the low 32.
        return ((int)(size >> 32), (int)(uint)size);
    }

    private static Guid SubtypeOf(IMFMediaType* type)
    {
        var key = MF_MT_SUBTYPE;
        Guid subtype;
        type->GetGUID(&key, &subtype).ThrowOnFailure();
        return subtype;
    }

    private static IMFTransform* CreateDecoder(Guid subtype)
    {
        var input = new MFT_REGISTER_TYPE_INFO { guidMajorType = MFMediaType_Video, guidSubtype = subtype };
        IMFActivate** activates;
        uint count;
        PInvoke.MFTEnumEx(MFT_CATEGORY_VIDEO_DECODER, MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,
            &input, null, &activates, &count).ThrowOnFailure();
        try
        {
            if (count == 0) throw new NotSupportedException("系统缺少该视频格式的解码器");
            IMFTransform* decoder;
            var iid = IMFTransform.IID_Guid;
            activates[0]->ActivateObject(&iid, (void**)&decoder).ThrowOnFailure();
            return decoder;
        }
        finally
        {
            for (uint i = 0; i < count; i++) activates[i]->Release();
            Marshal.FreeCoTaskMem((IntPtr)activates);
        }
    }

    /// <summary>
    /// Takes RGB32 when the decoder offers it, else NV12. Called again when the decoder reports a
    /// format change.
    /// </summary>
    private void ChooseOutputType()
    {
        IMFMediaType* nv12 = null;
        IMFMediaType* type;
        for (uint i = 0; _decoder->GetOutputAvailableType(0, i, &type).Succeeded; i++)
        {
            var subtype = SubtypeOf(type);
            if (subtype == MFVideoFormat_RGB32)
            {
                if (nv12 != null) nv12->Release();
                UseOutputType(type, rgb32: true);
                return;
            }
            if (subtype == MFVideoFormat_NV12 && nv12 == null) nv12 = type;
            else type->Release();
        }
        if (nv12 == null) throw new NotSupportedException("视频解码器不提供 RGB32 或 NV12 输出");
        UseOutputType(nv12, rgb32: false);
    }

    private void UseOutputType(IMFMediaType* type, bool rgb32)
    {
        try
        {
            _decoder->SetOutputType(0, type, 0);
            _rgb32 = rgb32;
            var (width, height) = FrameSize(type);
            _bufferHeight = height;
            var key = MF_MT_DEFAULT_STRIDE;
            uint stride;
            _stride = type->GetUINT32(&key, &stride).Succeeded ? (int)stride : width * (rgb32 ? 4 : 1);
        }
        finally
        {
            type->Release();
        }
    }

    /// <summary>
    /// The next compressed sample of the video stream, which the caller releases, and its time in
    /// 100 ns units; null at the end of the stream.
    /// </summary>
    public IMFSample* ReadCompressedSample(out long sampleTs)
    {
        while (true)
        {
            uint flags;
            long timestamp;
            IMFSample* sample;
            _reader->ReadSample(FirstVideoStream, 0, null, &flags, &timestamp, &sample).ThrowOnFailure();
            if ((flags & ReaderError) != 0) throw new InvalidDataException("视频读取出错");
            if ((flags & ReaderEndOfStream) != 0)
            {
                if (sample != null) sample->Release();
                sampleTs = 0;
                return null;
            }
            // A gap in the stream gives no sample; reading goes on.
            if (sample != null)
            {
                sampleTs = timestamp;
                return sample;
            }
        }
    }

    /// <summary>
    /// Throws a COMException with MF_E_NOTACCEPTING while the decoder's output must be drained
    /// first.
    /// </summary>
    public void PushDecoderInput(IMFSample* sample) => _decoder->ProcessInput(0, sample, 0);

    /// <summary>
    /// Pulls the next decoded picture into this source; false when the decoder needs more input.
    /// </summary>
    public bool TryPullDecoderOutput(out long ts)
    {
        ReleaseOutput();
        MFT_OUTPUT_STREAM_INFO info;
        _decoder->GetOutputStreamInfo(0, &info);
        IMFSample* sample = null;
        // A decoder that does not allocate its own samples writes into one given to it.
        if ((info.dwFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) == 0)
        {
            IMFMediaBuffer* buffer;
            PInvoke.MFCreateSample(&sample).ThrowOnFailure();
            PInvoke.MFCreateMemoryBuffer(info.cbSize, &buffer).ThrowOnFailure();
            sample->AddBuffer(buffer).ThrowOnFailure();
            buffer->Release();
        }
        var data = new MFT_OUTPUT_DATA_BUFFER { dwStreamID = 0, pSample = sample };
        uint status;
        try
        {
            _decoder->ProcessOutput(0, 1, &data, &status);
        }
        catch (COMException e) when (e.HResult is MF_E_TRANSFORM_NEED_MORE_INPUT or MF_E_TRANSFORM_STREAM_CHANGE)
        {
            if (sample != null) sample->Release();
            if (e.HResult == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                ts = 0;
                return false;
            }
            ChooseOutputType();
            return TryPullDecoderOutput(out ts);
        }
        catch
        {
            if (sample != null) sample->Release();
            throw;
        }
        finally
        {
            if (data.pEvents != null) Marshal.Release((IntPtr)data.pEvents);
        }
        _output = data.pSample;
        long time;
        ts = _output->GetSampleTime(&time).Succeeded ? time : 0;
        return true;
    }

    /// <summary>The pulled picture as a bottom-up RGBA frame of Width x Height, owned by the caller.</summary>
    public MediaFrameSource.Frame ConvertDecoderOutput()
    {
        if (_output == null) throw new InvalidOperationException("解码器尚未输出画面");
        IMFMediaBuffer* buffer;
        _output->ConvertToContiguousBuffer(&buffer).ThrowOnFailure();
        try
        {
            byte* data;
            uint max, length;
            buffer->Lock(&data, &max, &length).ThrowOnFailure();
            try
            {
                int stride = Math.Abs(_stride);
                long needed = _rgb32 ? (long)stride * Height : (long)stride * _bufferHeight * 3 / 2;
                if (length < needed) throw new InvalidDataException("解码输出的画面数据不完整");
                var frame = new MediaFrameSource.Frame(Width, Height);
                if (_rgb32)
                    MediaFrameSource.ConvertToBottomUpRgba(data, stride, Width, Height, _stride > 0, (byte*)frame.BufferPtr);
                else
                    ConvertNv12ToBottomUpRgba(data, data + (long)stride * _bufferHeight, stride, Width, Height, (byte*)frame.BufferPtr);
                return frame;
            }
            finally
            {
                buffer->Unlock();
            }
        }
        finally
        {
            buffer->Release();
        }
    }

    /// <summary>
    /// NV12 (a full-size Y plane, then one interleaved U,V pair for each 2x2 block), top-down, with
    /// BT.601 studio-range values, into packed bottom-up RGBA.
    /// </summary>
    internal static void ConvertNv12ToBottomUpRgba(byte* y, byte* uv, int stride, int width, int height, byte* dst)
    {
        for (int row = 0; row < height; row++)
        {
            byte* yRow = y + (long)row * stride;
            byte* uvRow = uv + (long)(row / 2) * stride;
            byte* dstRow = dst + (long)(height - 1 - row) * width * 4;
            for (int x = 0; x < width; x++)
            {
                int c = 298 * (yRow[x] - 16);
                int d = uvRow[x & ~1] - 128;
                int e = uvRow[x | 1] - 128;
                dstRow[0] = (byte)Math.Clamp((c + 409 * e + 128) >> 8, 0, 255);
                dstRow[1] = (byte)Math.Clamp((c - 100 * d - 208 * e + 128) >> 8, 0, 255);
                dstRow[2] = (byte)Math.Clamp((c + 516 * d + 128) >> 8, 0, 255);
                dstRow[3] = 255;
                dstRow += 4;
            }
        }
    }

    private void ReleaseOutput()
    {
        if (_output != null)
        {
            _output->Release();
            _output = null;
        }
    }

    public void Dispose()
    {
        ReleaseOutput();
        if (_decoder != null)
        {
            _decoder->Release();
            _decoder = null;
        }
        if (_reader != null)
        {
            _reader->Release();
            _reader = null;
        }
        if (_started)
        {
            PInvoke.MFShutdown();
            _started = false;
        }
    }
}

/*
 * The Media Foundation types and functions that the video decoding path calls, in the shape of
 * IMFTransform: each interface is a struct whose only field points to its function table, and each
 * method calls its slot by index (the slot order of the SDK headers). Methods return the HRESULT;
 * the caller decides which failures throw.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

// lpVtbl is written by the native side that hands out the interface pointer.
#pragma warning disable CS0169, CS0649

internal struct MFT_INPUT_STREAM_INFO
{
    /// <summary>
    /// Field order and sizes follow the native layout, so reordering or retyping a field shifts
    /// every field after it; hns values count 100-nanosecond units.
    /// </summary>
    internal long hnsMaxLatency;
    internal uint dwFlags;
    internal uint cbSize;
    internal uint cbMaxLookahead;
    internal uint cbAlignment;
}

internal struct MFT_OUTPUT_STREAM_INFO
{
    internal uint dwFlags;
    internal uint cbSize;
    internal uint cbAlignment;
}

/// <summary>
/// pSample may be supplied by the caller or allocated by the transform, depending on the output
/// stream's flags; either way the caller ends up holding one reference to it.
/// </summary>
internal unsafe struct MFT_OUTPUT_DATA_BUFFER
{
    internal uint dwStreamID;
    internal IMFSample* pSample;
    internal uint dwStatus;
    /// <summary>An IMFCollection the transform may hand back; the caller releases it.</summary>
    internal void* pEvents;
}

/// <summary>
/// Passed by pointer to MFTEnumEx to limit the enumeration to transforms that take or produce this
/// major type and subtype.
/// </summary>
internal struct MFT_REGISTER_TYPE_INFO
{
    internal Guid guidMajorType;
    internal Guid guidSubtype;
}

/// <summary>
/// Values are those of the native enum, so they reach the transform unchanged; FLUSH drops queued
/// data, while DRAIN asks for everything still held to come out.
/// </summary>
internal enum MFT_MESSAGE_TYPE
{
    MFT_MESSAGE_COMMAND_FLUSH = 0,
    MFT_MESSAGE_COMMAND_DRAIN = 1,
    MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000,
    MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001,
    MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002,
    MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003,
}

/// <summary>
/// No methods are declared here, so this type only appears as a pointer passed through, as in
/// MFCreateSourceReaderFromURL.
/// </summary>
internal unsafe struct IMFAttributes
{
    private void** lpVtbl;
}

internal unsafe struct IMFMediaEvent
{
    private void** lpVtbl;
}

internal unsafe struct IMFMediaType
{
    private void** lpVtbl;

    /// <summary>
    /// Unsafe.AsPointer(ref this) is the native interface pointer only while the struct is used in
    /// place through that pointer; on a copy it would pass the copy's own address.
    /// </summary>
    private IMFMediaType* Self => (IMFMediaType*)Unsafe.AsPointer(ref this);

    /// <summary>
    /// Slots 0 to 2 are the IUnknown methods, so slot 2 is Release; the returned count is the new
    /// reference count.
    /// </summary>
    internal uint Release() => ((delegate* unmanaged[Stdcall]<IMFMediaType*, uint>)lpVtbl[2])(Self);

    /// <summary>
    /// IMFMediaType derives from IMFAttributes, whose getters start at slot 3: 7 is GetUINT32, 8
    /// GetUINT64 and 10 GetGUID, with GetDouble at 9 skipped.
    /// </summary>
    internal HRESULT GetUINT32(Guid* guidKey, uint* punValue) =>
        ((delegate* unmanaged[Stdcall]<IMFMediaType*, Guid*, uint*, HRESULT>)lpVtbl[7])(Self, guidKey, punValue);

    /// <summary>
    /// Packed attributes such as the frame size come back as one 64-bit value, width in the high 32
    /// bits and height in the low: 1280x720 reads as (1280 &lt;&lt; 32) | 720.
    /// </summary>
    internal HRESULT GetUINT64(Guid* guidKey, ulong* punValue) =>
        ((delegate* unmanaged[Stdcall]<IMFMediaType*, Guid*, ulong*, HRESULT>)lpVtbl[8])(Self, guidKey, punValue);

    internal HRESULT GetGUID(Guid* guidKey, Guid* pguidValue) =>
        ((delegate* unmanaged[Stdcall]<IMFMediaType*, Guid*, Guid*, HRESULT>)lpVtbl[10])(Self, guidKey, pguidValue);
}

internal unsafe struct IMFSample
{
    private void** lpVtbl;

    private IMFSample* Self => (IMFSample*)Unsafe.AsPointer(ref this);

    internal uint Release() => ((delegate* unmanaged[Stdcall]<IMFSample*, uint>)lpVtbl[2])(Self);

    /// <summary>
    /// The IMFAttributes slots run from 3 to 32, so the sample's own methods start at 33; the time
    /// counts 100-nanosecond units.
    /// </summary>
    internal HRESULT GetSampleTime(long* phnsSampleTime) =>
        ((delegate* unmanaged[Stdcall]<IMFSample*, long*, HRESULT>)lpVtbl[35])(Self, phnsSampleTime);

    /// <summary>
    /// When the sample holds several buffers they are copied into one; the returned buffer carries
    /// a reference the caller must Release.
    /// </summary>
    internal HRESULT ConvertToContiguousBuffer(IMFMediaBuffer** ppBuffer) =>
        ((delegate* unmanaged[Stdcall]<IMFSample*, IMFMediaBuffer**, HRESULT>)lpVtbl[41])(Self, ppBuffer);

    internal HRESULT AddBuffer(IMFMediaBuffer* pBuffer) =>
        ((delegate* unmanaged[Stdcall]<IMFSample*, IMFMediaBuffer*, HRESULT>)lpVtbl[42])(Self, pBuffer);
}

internal unsafe struct IMFMediaBuffer
{
    private void** lpVtbl;

    private IMFMediaBuffer* Self => (IMFMediaBuffer*)Unsafe.AsPointer(ref this);

    internal uint Release() => ((delegate* unmanaged[Stdcall]<IMFMediaBuffer*, uint>)lpVtbl[2])(Self);

    /// <summary>
    /// The pointer stays valid only until the matching Unlock, and every successful Lock needs one;
    /// the current length, not the max length, is the amount of valid data.
    /// </summary>
    internal HRESULT Lock(byte** ppbBuffer, uint* pcbMaxLength, uint* pcbCurrentLength) =>
        ((delegate* unmanaged[Stdcall]<IMFMediaBuffer*, byte**, uint*, uint*, HRESULT>)lpVtbl[3])(Self, ppbBuffer, pcbMaxLength, pcbCurrentLength);

    internal HRESULT Unlock() => ((delegate* unmanaged[Stdcall]<IMFMediaBuffer*, HRESULT>)lpVtbl[4])(Self);
}

internal unsafe struct IMFSourceReader
{
    private void** lpVtbl;

    private IMFSourceReader* Self => (IMFSourceReader*)Unsafe.AsPointer(ref this);

    internal uint Release() => ((delegate* unmanaged[Stdcall]<IMFSourceReader*, uint>)lpVtbl[2])(Self);

    /// <summary>
    /// The native BOOL is a 32-bit int and bool cannot cross an unmanaged function pointer as is,
    /// so it goes as 1 or 0.
    /// </summary>
    internal HRESULT SetStreamSelection(uint dwStreamIndex, bool fSelected) =>
        ((delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, int, HRESULT>)lpVtbl[4])(Self, dwStreamIndex, fSelected ? 1 : 0);

    /// <summary>
    /// Counting dwMediaTypeIndex up from 0 walks the stream's native formats until the call fails
    /// with MF_E_NO_MORE_TYPES.
    /// </summary>
    internal HRESULT GetNativeMediaType(uint dwStreamIndex, uint dwMediaTypeIndex, IMFMediaType** ppMediaType) =>
        ((delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint, IMFMediaType**, HRESULT>)lpVtbl[5])(Self, dwStreamIndex, dwMediaTypeIndex, ppMediaType);

    /// <summary>
    /// pdwReserved must be null.
    /// </summary>
    internal HRESULT SetCurrentMediaType(uint dwStreamIndex, uint* pdwReserved, IMFMediaType* pMediaType) =>
        ((delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint*, IMFMediaType*, HRESULT>)lpVtbl[7])(Self, dwStreamIndex, pdwReserved, pMediaType);

    /// <summary>
    /// A success can still leave *ppSample null, for example at end of stream, so check the stream
    /// flags before using the sample.
    /// </summary>
    internal HRESULT ReadSample(uint dwStreamIndex, uint dwControlFlags, uint* pdwActualStreamIndex, uint* pdwStreamFlags, long* pllTimestamp, IMFSample** ppSample) =>
        ((delegate* unmanaged[Stdcall]<IMFSourceReader*, uint, uint, uint*, uint*, long*, IMFSample**, HRESULT>)lpVtbl[9])(Self, dwStreamIndex, dwControlFlags, pdwActualStreamIndex, pdwStreamFlags, pllTimestamp, ppSample);
}

internal unsafe struct IMFActivate
{
    private void** lpVtbl;

    private IMFActivate* Self => (IMFActivate*)Unsafe.AsPointer(ref this);

    internal uint Release() => ((delegate* unmanaged[Stdcall]<IMFActivate*, uint>)lpVtbl[2])(Self);

    /// <summary>
    /// Slots 3 to 32 are again IMFAttributes, so ActivateObject is 33; it creates the object behind
    /// this activation and returns the interface named by riid in ppv.
    /// </summary>
    internal HRESULT ActivateObject(Guid* riid, void** ppv) =>
        ((delegate* unmanaged[Stdcall]<IMFActivate*, Guid*, void**, HRESULT>)lpVtbl[33])(Self, riid, ppv);
}

/*
 * The rest of IMFTransform: the pointer methods that call the native transform through its
 * function table (the out and Span wrappers in IMFTransform.cs forward to them), and the statics
 * that name its interface ID and fill a function table for a managed implementation. A failed
 * call throws the exception of its HRESULT, a COMException for Media Foundation's codes.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

internal partial struct IMFTransform
{
    /// <summary>
    /// The struct is only ever reached through a native interface pointer, so the address of this
    /// is that pointer; these methods must be called through an IMFTransform*, as VideoFrameSource
    /// does, because on a copy of the struct Self would point at the copy and not at the native
    /// object.
    /// </summary>
    private unsafe IMFTransform* Self => (IMFTransform*)Unsafe.AsPointer(ref this);

    /// <summary>
    /// lpVtbl is the native object's first field, pointing at its function table; each call below
    /// goes through the matching slot with Self as the first argument.
    /// </summary>
    private unsafe Vtbl* Table => (Vtbl*)lpVtbl;

    static ref readonly Guid IComIID.Guid => ref IID_Guid;

    /// <summary>
    /// Built once for the type by CreateVTable, which fills the three IUnknown slots from
    /// ComWrappers before calling PopulateVTable for the rest.
    /// </summary>
    private static readonly unsafe void* s_vtable = ComHelpers.CreateVTable<IMFTransform, Vtbl>();

    static unsafe void* IVTable.VTable => s_vtable;

    /// <summary>
    /// Only slots 4 to 26 are set here; QueryInterface, AddRef and Release come from ComWrappers.
    /// </summary>
    static unsafe void IVTable<IMFTransform, Vtbl>.PopulateVTable(Vtbl* vtable)
    {
        vtable->GetStreamLimits_4 = &GetStreamLimits;
        vtable->GetStreamCount_5 = &GetStreamCount;
        vtable->GetStreamIDs_6 = &GetStreamIDs;
        vtable->GetInputStreamInfo_7 = &GetInputStreamInfo;
        vtable->GetOutputStreamInfo_8 = &GetOutputStreamInfo;
        vtable->GetAttributes_9 = &GetAttributes;
        vtable->GetInputStreamAttributes_10 = &GetInputStreamAttributes;
        vtable->GetOutputStreamAttributes_11 = &GetOutputStreamAttributes;
        vtable->DeleteInputStream_12 = &DeleteInputStream;
        vtable->AddInputStreams_13 = &AddInputStreams;
        vtable->GetInputAvailableType_14 = &GetInputAvailableType;
        vtable->GetOutputAvailableType_15 = &GetOutputAvailableType;
        vtable->SetInputType_16 = &SetInputType;
        vtable->SetOutputType_17 = &SetOutputType;
        vtable->GetInputCurrentType_18 = &GetInputCurrentType;
        vtable->GetOutputCurrentType_19 = &GetOutputCurrentType;
        vtable->GetInputStatus_20 = &GetInputStatus;
        vtable->GetOutputStatus_21 = &GetOutputStatus;
        vtable->SetOutputBounds_22 = &SetOutputBounds;
        vtable->ProcessEvent_23 = &ProcessEvent;
        vtable->ProcessMessage_24 = &ProcessMessage;
        vtable->ProcessInput_25 = &ProcessInput;
        vtable->ProcessOutput_26 = &ProcessOutput;
    }

    /// <summary>Returns the HRESULT as it is; QueryInterface{T} hands it on.</summary>
    internal unsafe HRESULT QueryInterface(Guid* riid, void** ppvObject) =>
        Table->QueryInterface_1(Self, riid, ppvObject);

    /// <summary>
    /// Returns the remaining reference count and does not throw; VideoFrameSource calls it in
    /// Dispose.
    /// </summary>
    internal unsafe uint Release() => Table->Release_3(Self);

    internal unsafe void GetStreamLimits(uint* pdwInputMinimum, uint* pdwInputMaximum, uint* pdwOutputMinimum, uint* pdwOutputMaximum) =>
        Table->GetStreamLimits_4(Self, pdwInputMinimum, pdwInputMaximum, pdwOutputMinimum, pdwOutputMaximum).ThrowOnFailure();

    internal unsafe void GetStreamCount(uint* pcInputStreams, uint* pcOutputStreams) =>
        Table->GetStreamCount_5(Self, pcInputStreams, pcOutputStreams).ThrowOnFailure();

    internal unsafe void GetStreamIDs(uint dwInputIDArraySize, uint* pdwInputIDs, uint dwOutputIDArraySize, uint* pdwOutputIDs) =>
        Table->GetStreamIDs_6(Self, dwInputIDArraySize, pdwInputIDs, dwOutputIDArraySize, pdwOutputIDs).ThrowOnFailure();

    internal unsafe void GetInputStreamInfo(uint dwInputStreamID, MFT_INPUT_STREAM_INFO* pStreamInfo) =>
        Table->GetInputStreamInfo_7(Self, dwInputStreamID, pStreamInfo).ThrowOnFailure();

    /// <summary>
    /// VideoFrameSource reads dwFlags and cbSize from this to decide whether it must supply its own
    /// output sample and how large its buffer must be.
    /// </summary>
    internal unsafe void GetOutputStreamInfo(uint dwOutputStreamID, MFT_OUTPUT_STREAM_INFO* pStreamInfo) =>
        Table->GetOutputStreamInfo_8(Self, dwOutputStreamID, pStreamInfo).ThrowOnFailure();

    internal unsafe void AddInputStreams(uint cStreams, uint* adwStreamIDs) =>
        Table->AddInputStreams_13(Self, cStreams, adwStreamIDs).ThrowOnFailure();

    /// <summary>
    /// Returns the HRESULT as it is, because MF_E_NO_MORE_TYPES is how the list of types ends.
    /// </summary>
    internal unsafe HRESULT GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, IMFMediaType** ppType) =>
        Table->GetOutputAvailableType_15(Self, dwOutputStreamID, dwTypeIndex, ppType);

    internal unsafe void SetInputType(uint dwInputStreamID, IMFMediaType* pType, uint dwFlags) =>
        Table->SetInputType_16(Self, dwInputStreamID, pType, dwFlags).ThrowOnFailure();

    /// <summary>
    /// A rejected type throws; UseOutputType still releases the type in its finally block.
    /// </summary>
    internal unsafe void SetOutputType(uint dwOutputStreamID, IMFMediaType* pType, uint dwFlags) =>
        Table->SetOutputType_17(Self, dwOutputStreamID, pType, dwFlags).ThrowOnFailure();

    internal unsafe void GetInputStatus(uint dwInputStreamID, uint* pdwFlags) =>
        Table->GetInputStatus_20(Self, dwInputStreamID, pdwFlags).ThrowOnFailure();

    internal unsafe void GetOutputStatus(uint* pdwFlags) =>
        Table->GetOutputStatus_21(Self, pdwFlags).ThrowOnFailure();

    /// <summary>
    /// VideoFrameSource sends BEGIN_STREAMING and then START_OF_STREAM, both with a zero parameter,
    /// after the output type is chosen.
    /// </summary>
    internal unsafe void ProcessMessage(MFT_MESSAGE_TYPE eMessage, nuint ulParam) =>
        Table->ProcessMessage_24(Self, eMessage, ulParam).ThrowOnFailure();

    /// <summary>
    /// Because of ThrowOnFailure, a decoder that is not accepting input surfaces as a COMException
    /// carrying that HRESULT, which the caller must catch and answer by draining output first.
    /// </summary>
    internal unsafe void ProcessInput(uint dwInputStreamID, IMFSample* pSample, uint dwFlags) =>
        Table->ProcessInput_25(Self, dwInputStreamID, pSample, dwFlags).ThrowOnFailure();

    /// <summary>
    /// NEED_MORE_INPUT and STREAM_CHANGE also arrive as COMExceptions; TryPullDecoderOutput tells
    /// them apart by HResult, returning false for the first and choosing a new output type and
    /// retrying for the second.
    /// </summary>
    internal unsafe void ProcessOutput(uint dwFlags, uint cOutputBufferCount, MFT_OUTPUT_DATA_BUFFER* pOutputSamples, uint* pdwStatus) =>
        Table->ProcessOutput_26(Self, dwFlags, cOutputBufferCount, pOutputSamples, pdwStatus).ThrowOnFailure();
}

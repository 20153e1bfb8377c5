/*
 * Lets managed code and native Media Foundation code call each other through one transform
 * interface. Instance wrappers let managed code call a native transform: they pin by-reference
 * arguments and forward them to same-named pointer overloads. Static entry points let native
 * callers reach a managed object that implements the nested Interface. The struct matches the
 * native object layout, which is a single pointer to a table of function pointers whose slots Vtbl
 * lists in fixed order. Inbound calls unwrap the managed implementation from the native pointer,
 * pass the raw pointers through, and turn every exception into an HRESULT so that nothing is
 * thrown across the native boundary.
 */
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Media.MediaFoundation;

/// <summary>Provides access to methods on Windows.Win32.Media.MediaFoundation.IMFTransform.</summary>
[Guid("BF94C121-5B05-4E6F-8000-BA598961414D")]
[SupportedOSPlatform("windows6.0.6000")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.367+6f33343024.RR")]
internal partial struct IMFTransform : IVTable<IMFTransform, IMFTransform.Vtbl>, IVTable, IComIID
{
    /// <summary>
    /// The interface identifier as a Guid value, the same identifier given in the Guid attribute
    /// above. In COM, QueryInterface asks for an interface by this identifier.
    /// </summary>
    internal static readonly global::System.Guid IID_Guid = new global::System.Guid(0xBF94C121, 0x5B05, 0x4E6F, 0x80, 0x00, 0xBA, 0x59, 0x89, 0x61, 0x41, 0x4D);

    /// <summary>
    /// This is the only field, so the struct has the layout of a native COM object as seen through
    /// an interface pointer: its first word points to the function table that Vtbl describes.
    /// </summary>
    private unsafe void** lpVtbl;

    /// <summary>Queries the supported interface of an object.</summary>
    /// <typeparam name="T">The type this method returns.</typeparam>
    /// <param name="ppvObject">When this method returns, contains the interface pointer requested in riid. This is typically a pointer to the instance's virtual function table (VTBL). If the object does not support the interface, this parameter is set to <see langword="null"/>.</param>
    /// <returns>Returns S_OK if the interface is supported, and E_NOINTERFACE otherwise.</returns>
    /// <remarks><see href="https://docs.microsoft.com/windows/win32/api/Unknwn/nf-unknwn-iunknown-queryinterface(refiid_void)">Learn more about this API from docs.microsoft.com</see>.</remarks>
    internal unsafe HRESULT QueryInterface<T>(out T* ppvObject) where T : unmanaged
    {
        // typeof(T).GUID reads the identifier from T's Guid attribute, so T should be an interface
        // struct that carries one, as this struct does.
        var guid = typeof(T).GUID;
        void* pv;
        // Calls the pointer-based overload with the identifier's address; pv receives the
        // interface pointer that the native object hands back.
        var __result = QueryInterface(&guid, &pv);
        // The pointer is returned as received, so callers must check the returned HRESULT before
        // using ppvObject.
        ppvObject = (T*)pv;
        return __result;
    }

    /// <inheritdoc cref="IMFTransform.GetStreamLimits" />
    internal unsafe void GetStreamLimits(out uint pdwInputMinimum, out uint pdwInputMaximum, out uint pdwOutputMinimum, out uint pdwOutputMaximum)
    {
        // Each out argument is pinned before its address goes to native code, because an out
        // parameter can refer to a field of a heap object that the garbage collector could move
        // during the call. The four fixed blocks nest so that all four addresses stay valid for
        // the whole call.
        fixed (uint* pdwInputMinimum2 = &pdwInputMinimum)
        {
            fixed (uint* pdwInputMaximum2 = &pdwInputMaximum)
            {
                fixed (uint* pdwOutputMinimum2 = &pdwOutputMinimum)
                {
                    fixed (uint* pdwOutputMaximum2 = &pdwOutputMaximum)
                    {
                        // Forwards to the pointer overload of the same name, so the native
                        // transform writes all four values straight into the caller's variables.
                        this.GetStreamLimits(pdwInputMinimum2, pdwInputMaximum2, pdwOutputMinimum2, pdwOutputMaximum2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Native entry point using the stdcall convention that the Vtbl slots declare.
    /// UnmanagedCallersOnly means it can be reached only through a function pointer from native
    /// code, never by a direct C# call.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetStreamLimits(IMFTransform* pThis, uint* pdwInputMinimum, uint* pdwInputMaximum, uint* pdwOutputMinimum, uint* pdwOutputMaximum)
    {
        // The try block is required: an exception that escapes an UnmanagedCallersOnly method
        // cannot reach the native caller and terminates the process, so every failure has to
        // become an HRESULT.
        try
        {
            // UnwrapCCW recovers the managed object behind pThis as an Interface implementation.
            // If it fails, its HRESULT goes back to the native caller and the implementation is
            // never called.
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The raw pointers pass through untouched, so the implementation must write the four
            // limits through them and handle any null pointer itself.
            return __ccw.GetStreamLimits(pdwInputMinimum, pdwInputMaximum, pdwOutputMinimum, pdwOutputMaximum);
        }
        catch (global::System.Exception __ex)
        {
            // Exception.HResult holds the exception's error code, so a COM failure surfaced as an
            // exception reaches the native caller with its code intact.
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetStreamCount" />
    internal unsafe void GetStreamCount(out uint pcInputStreams, out uint pcOutputStreams)
    {
        // Pinned the same way as the GetStreamLimits outputs; the native call fills both counts
        // directly.
        fixed (uint* pcInputStreams2 = &pcInputStreams)
        {
            fixed (uint* pcOutputStreams2 = &pcOutputStreams)
            {
                this.GetStreamCount(pcInputStreams2, pcOutputStreams2);
            }
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetStreamCount(IMFTransform* pThis, uint* pcInputStreams, uint* pcOutputStreams)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Both count pointers go to the implementation as received, and the implementation
            // writes the input and output stream counts through them.
            return __ccw.GetStreamCount(pcInputStreams, pcOutputStreams);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetStreamIDs" />
    internal unsafe void GetStreamIDs(Span<uint> pdwInputIDs, Span<uint> pdwOutputIDs)
    {
        // GetPinnableReference returns a null reference for an empty span, so an empty span pins
        // to a null pointer and the native side sees a size of 0 with a null array.
        fixed (uint* pdwInputIDs2 = &pdwInputIDs.GetPinnableReference())
        {
            fixed (uint* pdwOutputIDs2 = &pdwOutputIDs.GetPinnableReference())
            {
                // The array sizes come from the span lengths. For example, spans of 2 and 1
                // elements pass sizes 2 and 1, and the native side must write no more IDs than
                // those sizes allow.
                this.GetStreamIDs((uint)pdwInputIDs.Length, pdwInputIDs2, (uint)pdwOutputIDs.Length, pdwOutputIDs2);
            }
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetStreamIDs(IMFTransform* pThis, uint dwInputIDArraySize, uint* pdwInputIDs, uint dwOutputIDArraySize, uint* pdwOutputIDs)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Each array arrives with its own size, and the implementation must keep its writes
            // within those bounds because nothing here checks them.
            return __ccw.GetStreamIDs(dwInputIDArraySize, pdwInputIDs, dwOutputIDArraySize, pdwOutputIDs);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetInputStreamInfo" />
    internal unsafe void GetInputStreamInfo(uint dwInputStreamID, out MFT_INPUT_STREAM_INFO pStreamInfo)
    {
        // The out struct is pinned so that the native side can fill it in place, for the same
        // reason as the out integers above.
        fixed (MFT_INPUT_STREAM_INFO* pStreamInfo2 = &pStreamInfo)
        {
            this.GetInputStreamInfo(dwInputStreamID, pStreamInfo2);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetInputStreamInfo(IMFTransform* pThis, uint dwInputStreamID, MFT_INPUT_STREAM_INFO* pStreamInfo)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // dwInputStreamID selects which input stream's information the implementation fills
            // into the caller's struct.
            return __ccw.GetInputStreamInfo(dwInputStreamID, pStreamInfo);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetOutputStreamInfo" />
    internal unsafe void GetOutputStreamInfo(uint dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo)
    {
        // The output-side counterpart of GetInputStreamInfo, pinned in the same way.
        fixed (MFT_OUTPUT_STREAM_INFO* pStreamInfo2 = &pStreamInfo)
        {
            this.GetOutputStreamInfo(dwOutputStreamID, pStreamInfo2);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetOutputStreamInfo(IMFTransform* pThis, uint dwOutputStreamID, MFT_OUTPUT_STREAM_INFO* pStreamInfo)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // dwOutputStreamID selects the output stream whose information is written into
            // pStreamInfo.
            return __ccw.GetOutputStreamInfo(dwOutputStreamID, pStreamInfo);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// The double pointer is an output slot: the implementation stores an IMFAttributes pointer
    /// there, and under COM rules the native caller then owns that reference and releases it.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetAttributes(IMFTransform* pThis, IMFAttributes** pAttributes)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.GetAttributes(pAttributes);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetInputStreamAttributes(IMFTransform* pThis, uint dwInputStreamID, IMFAttributes** pAttributes)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Like GetAttributes, but scoped to one input stream chosen by dwInputStreamID.
            return __ccw.GetInputStreamAttributes(dwInputStreamID, pAttributes);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetOutputStreamAttributes(IMFTransform* pThis, uint dwOutputStreamID, IMFAttributes** pAttributes)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Like GetAttributes, but scoped to one output stream chosen by dwOutputStreamID.
            return __ccw.GetOutputStreamAttributes(dwOutputStreamID, pAttributes);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// This slot takes only a value argument, so nothing is pinned or marshaled and the stream ID
    /// reaches the implementation as received.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT DeleteInputStream(IMFTransform* pThis, uint dwStreamID)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.DeleteInputStream(dwStreamID);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.AddInputStreams" />
    internal unsafe void AddInputStreams(uint cStreams, in uint adwStreamIDs)
    {
        // adwStreamIDs refers to the first of cStreams IDs, for example the first element of an
        // array. Pinning that element also pins its array, so the native side can read cStreams
        // consecutive values. cStreams must therefore not exceed the number of IDs stored from
        // that element onward.
        fixed (uint* adwStreamIDs2 = &adwStreamIDs)
        {
            this.AddInputStreams(cStreams, adwStreamIDs2);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT AddInputStreams(IMFTransform* pThis, uint cStreams, uint* adwStreamIDs)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The count and the pointer arrive separately, and the implementation reads cStreams
            // values through adwStreamIDs.
            return __ccw.AddInputStreams(cStreams, adwStreamIDs);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// dwTypeIndex picks one of the media types the implementation offers for this input stream.
    /// The implementation stores that type's pointer in ppType, and the caller owns the reference
    /// it receives.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetInputAvailableType(IMFTransform* pThis, uint dwInputStreamID, uint dwTypeIndex, IMFMediaType** ppType)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.GetInputAvailableType(dwInputStreamID, dwTypeIndex, ppType);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetOutputAvailableType(IMFTransform* pThis, uint dwOutputStreamID, uint dwTypeIndex, IMFMediaType** ppType)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The output-side counterpart of GetInputAvailableType, with ppType again receiving an
            // owned reference.
            return __ccw.GetOutputAvailableType(dwOutputStreamID, dwTypeIndex, ppType);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// pType is only borrowed from the native caller for the duration of the call, so an
    /// implementation that keeps it must add its own reference. dwFlags passes through unchanged.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetInputType(IMFTransform* pThis, uint dwInputStreamID, IMFMediaType* pType, uint dwFlags)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.SetInputType(dwInputStreamID, pType, dwFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetOutputType(IMFTransform* pThis, uint dwOutputStreamID, IMFMediaType* pType, uint dwFlags)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Same borrowing rule as SetInputType, applied to the output stream chosen by
            // dwOutputStreamID.
            return __ccw.SetOutputType(dwOutputStreamID, pType, dwFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetInputCurrentType(IMFTransform* pThis, uint dwInputStreamID, IMFMediaType** ppType)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Returns through ppType the type currently set on the input stream, as a reference
            // the caller owns.
            return __ccw.GetInputCurrentType(dwInputStreamID, ppType);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetOutputCurrentType(IMFTransform* pThis, uint dwOutputStreamID, IMFMediaType** ppType)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // Output-side counterpart of GetInputCurrentType.
            return __ccw.GetOutputCurrentType(dwOutputStreamID, ppType);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetInputStatus" />
    internal unsafe void GetInputStatus(uint dwInputStreamID, out uint pdwFlags)
    {
        // Pins the flags variable so that the native side can write the input stream's status into
        // it.
        fixed (uint* pdwFlags2 = &pdwFlags)
        {
            this.GetInputStatus(dwInputStreamID, pdwFlags2);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetInputStatus(IMFTransform* pThis, uint dwInputStreamID, uint* pdwFlags)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The status flags are written by the implementation through pdwFlags for the stream
            // named by dwInputStreamID.
            return __ccw.GetInputStatus(dwInputStreamID, pdwFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.GetOutputStatus" />
    internal unsafe void GetOutputStatus(out uint pdwFlags)
    {
        // Takes no stream ID, so the native side writes one flags value that covers the
        // transform's output as a whole.
        fixed (uint* pdwFlags2 = &pdwFlags)
        {
            this.GetOutputStatus(pdwFlags2);
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT GetOutputStatus(IMFTransform* pThis, uint* pdwFlags)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.GetOutputStatus(pdwFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// Both bounds are plain 64-bit values passed by value, so this entry point needs no pinning
    /// and forwards them as received.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT SetOutputBounds(IMFTransform* pThis, long hnsLowerBound, long hnsUpperBound)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.SetOutputBounds(hnsLowerBound, hnsUpperBound);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ProcessEvent(IMFTransform* pThis, uint dwInputStreamID, IMFMediaEvent* pEvent)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The event pointer is borrowed for the call, in the same way as the media type in
            // SetInputType.
            return __ccw.ProcessEvent(dwInputStreamID, pEvent);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// ulParam is nuint, so it is pointer-sized and matches the native parameter on both 32-bit and
    /// 64-bit processes.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ProcessMessage(IMFTransform* pThis, MFT_MESSAGE_TYPE eMessage, nuint ulParam)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            return __ccw.ProcessMessage(eMessage, ulParam);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ProcessInput(IMFTransform* pThis, uint dwInputStreamID, IMFSample* pSample, uint dwFlags)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // pSample is borrowed from the caller, so an implementation that queues it for later
            // output must hold its own reference.
            return __ccw.ProcessInput(dwInputStreamID, pSample, dwFlags);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <inheritdoc cref="IMFTransform.ProcessOutput" />
    internal unsafe void ProcessOutput(uint dwFlags, ReadOnlySpan<MFT_OUTPUT_DATA_BUFFER> pOutputSamples, out uint pdwStatus)
    {
        // Pins both the status output and the span of output buffers for the call. A span of one
        // buffer passes a count of 1, and an empty span passes 0 with a null pointer.
        fixed (uint* pdwStatus2 = &pdwStatus)
        {
            fixed (MFT_OUTPUT_DATA_BUFFER* pOutputSamples2 = &pOutputSamples.GetPinnableReference())
            {
                this.ProcessOutput(dwFlags, (uint)pOutputSamples.Length, pOutputSamples2, pdwStatus2);
            }
        }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe HRESULT ProcessOutput(IMFTransform* pThis, uint dwFlags, uint cOutputBufferCount, MFT_OUTPUT_DATA_BUFFER* pOutputSamples, uint* pdwStatus)
    {
        try
        {
            var __hr = ComHelpers.UnwrapCCW<IMFTransform, Interface>(pThis, out var __ccw);
            if (__hr.Failed)
                return __hr;
            // The buffer count, the buffer array and the status pointer pass through as received,
            // so the implementation must stay within cOutputBufferCount entries.
            return __ccw.ProcessOutput(dwFlags, cOutputBufferCount, pOutputSamples, pdwStatus);
        }
        catch (global::System.Exception __ex)
        {
            return (HRESULT)__ex.HResult;
        }
    }

    /// <summary>
    /// ComImport with InterfaceIsIUnknown makes the runtime treat this as a COM interface whose
    /// first three methods are IUnknown's. The methods declared here therefore occupy slots 4
    /// through 26 in declaration order, and that order must match Vtbl.
    /// </summary>
    [ComImport()]
    [Guid("BF94C121-5B05-4E6F-8000-BA598961414D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SupportedOSPlatform("windows6.0.6000")]
    internal interface Interface
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as a value instead of turning failures into exceptions.
        /// The entry points above rely on this to hand the code back to native callers unchanged.
        /// </summary>
        [PreserveSig()]
        unsafe HRESULT GetStreamLimits(
            uint* pdwInputMinimum,
            uint* pdwInputMaximum,
            uint* pdwOutputMinimum,
            uint* pdwOutputMaximum);

        [PreserveSig()]
        unsafe HRESULT GetStreamCount(
            uint* pcInputStreams,
            uint* pcOutputStreams);

        [PreserveSig()]
        unsafe HRESULT GetStreamIDs(
            uint dwInputIDArraySize,
            uint* pdwInputIDs,
            uint dwOutputIDArraySize,
            uint* pdwOutputIDs);

        [PreserveSig()]
        unsafe HRESULT GetInputStreamInfo(
            uint dwInputStreamID,
            MFT_INPUT_STREAM_INFO* pStreamInfo);

        [PreserveSig()]
        unsafe HRESULT GetOutputStreamInfo(
            uint dwOutputStreamID,
            MFT_OUTPUT_STREAM_INFO* pStreamInfo);

        [PreserveSig()]
        unsafe HRESULT GetAttributes(
            IMFAttributes** pAttributes);

        [PreserveSig()]
        unsafe HRESULT GetInputStreamAttributes(
            uint dwInputStreamID,
            IMFAttributes** pAttributes);

        [PreserveSig()]
        unsafe HRESULT GetOutputStreamAttributes(
            uint dwOutputStreamID,
            IMFAttributes** pAttributes);

        /// <summary>
        /// Declared without unsafe because the signature carries no pointers.
        /// </summary>
        [PreserveSig()]
        HRESULT DeleteInputStream(
            uint dwStreamID);

        [PreserveSig()]
        unsafe HRESULT AddInputStreams(
            uint cStreams,
            uint* adwStreamIDs);

        [PreserveSig()]
        unsafe HRESULT GetInputAvailableType(
            uint dwInputStreamID,
            uint dwTypeIndex,
            IMFMediaType** ppType);

        [PreserveSig()]
        unsafe HRESULT GetOutputAvailableType(
            uint dwOutputStreamID,
            uint dwTypeIndex,
            IMFMediaType** ppType);

        [PreserveSig()]
        unsafe HRESULT SetInputType(
            uint dwInputStreamID,
            IMFMediaType* pType,
            uint dwFlags);

        [PreserveSig()]
        unsafe HRESULT SetOutputType(
            uint dwOutputStreamID,
            IMFMediaType* pType,
            uint dwFlags);

        [PreserveSig()]
        unsafe HRESULT GetInputCurrentType(
            uint dwInputStreamID,
            IMFMediaType** ppType);

        [PreserveSig()]
        unsafe HRESULT GetOutputCurrentType(
            uint dwOutputStreamID,
            IMFMediaType** ppType);

        [PreserveSig()]
        unsafe HRESULT GetInputStatus(
            uint dwInputStreamID,
            uint* pdwFlags);

        [PreserveSig()]
        unsafe HRESULT GetOutputStatus(
            uint* pdwFlags);

        /// <summary>
        /// Another pointer-free signature; the two long values are passed by value.
        /// </summary>
        [PreserveSig()]
        HRESULT SetOutputBounds(
            long hnsLowerBound,
            long hnsUpperBound);

        [PreserveSig()]
        unsafe HRESULT ProcessEvent(uint dwInputStreamID, IMFMediaEvent* pEvent);

        /// <summary>
        /// The message kind and its pointer-sized parameter pass by value, so implementations
        /// interpret ulParam according to eMessage.
        /// </summary>
        [PreserveSig()]
        HRESULT ProcessMessage(MFT_MESSAGE_TYPE eMessage, nuint ulParam);

        [PreserveSig()]
        unsafe HRESULT ProcessInput(uint dwInputStreamID, IMFSample* pSample, uint dwFlags);

        /// <summary>
        /// The last method, matching the final slot in Vtbl.
        /// </summary>
        [PreserveSig()]
        unsafe HRESULT ProcessOutput(uint dwFlags, uint cOutputBufferCount, MFT_OUTPUT_DATA_BUFFER* pOutputSamples, uint* pdwStatus);
    }

    /// <summary>
    /// Mirrors the native function table, with one function pointer per slot. Native code finds a
    /// method by its position, so these fields must keep this order. The numeric suffix is the
    /// slot's 1-based position: GetStreamLimits_4 is the fourth pointer, at byte offset 3 × 8 = 24
    /// in a 64-bit process.
    /// </summary>
    internal unsafe struct Vtbl
    {
        /// <summary>
        /// The first three slots are the IUnknown methods, which every COM interface table begins
        /// with.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, Guid* , void**, HRESULT> QueryInterface_1;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint> AddRef_2;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint> Release_3;

        /// <summary>
        /// First slot belonging to the transform itself, directly after the three IUnknown slots.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint* , uint*, uint*, uint*, HRESULT> GetStreamLimits_4;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint* , uint*, HRESULT> GetStreamCount_5;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint*, uint, uint*, HRESULT> GetStreamIDs_6;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, MFT_INPUT_STREAM_INFO* , HRESULT> GetInputStreamInfo_7;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, MFT_OUTPUT_STREAM_INFO* , HRESULT> GetOutputStreamInfo_8;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, IMFAttributes** , HRESULT> GetAttributes_9;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFAttributes** , HRESULT> GetInputStreamAttributes_10;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFAttributes** , HRESULT> GetOutputStreamAttributes_11;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, HRESULT> DeleteInputStream_12;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint*, HRESULT> AddInputStreams_13;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint, IMFMediaType**, HRESULT> GetInputAvailableType_14;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint, IMFMediaType**, HRESULT> GetOutputAvailableType_15;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType*, uint, HRESULT> SetInputType_16;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType*, uint, HRESULT> SetOutputType_17;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType**, HRESULT> GetInputCurrentType_18;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaType**, HRESULT> GetOutputCurrentType_19;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint* , HRESULT> GetInputStatus_20;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint*, HRESULT> GetOutputStatus_21;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, long, long, HRESULT> SetOutputBounds_22;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFMediaEvent* , HRESULT> ProcessEvent_23;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, MFT_MESSAGE_TYPE, nuint, HRESULT> ProcessMessage_24;

        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, IMFSample*, uint, HRESULT> ProcessInput_25;

        /// <summary>
        /// Slot 26 and the last one, at byte offset 25 × 8 = 200 in a 64-bit process.
        /// </summary>
        internal unsafe delegate* unmanaged[Stdcall]<IMFTransform*, uint, uint,  MFT_OUTPUT_DATA_BUFFER*,         uint*, HRESULT> ProcessOutput_26;
    }
}

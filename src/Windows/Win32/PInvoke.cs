/*
 * The Media Foundation functions that the video decoding path calls.
 */
using global::System;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.Media.MediaFoundation;

namespace Windows.Win32;

internal static unsafe class PInvoke
{
    /// <summary>MF_VERSION of the SDK headers: MF_SDK_VERSION 2 in the high word, MF_API_VERSION 0x70.</summary>
    internal const uint MF_VERSION = 0x00020070;

    /// <summary>
    /// Must succeed before the other functions here are used, and each successful call needs a
    /// matching MFShutdown.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern HRESULT MFStartup(uint Version, uint dwFlags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern HRESULT MFShutdown();

    /// <summary>
    /// CharSet.Unicode marshals the URL as the UTF-16 string the native export takes; ExactSpelling
    /// keeps the runtime from probing for A or W suffixed names.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern HRESULT MFCreateSourceReaderFromURL(string pwszURL, IMFAttributes* pAttributes, IMFSourceReader** ppSourceReader);

    /// <summary>
    /// On success the callee allocates the activation array: each entry needs Release and the array
    /// itself Marshal.FreeCoTaskMem.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern HRESULT MFTEnumEx(Guid guidCategory, uint Flags, MFT_REGISTER_TYPE_INFO* pInputType, MFT_REGISTER_TYPE_INFO* pOutputType, IMFActivate*** pppMFTActivate, uint* pnumMFTActivate);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern HRESULT MFCreateSample(IMFSample** ppIMFSample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    internal static extern HRESULT MFCreateMemoryBuffer(uint cbMaxLength, IMFMediaBuffer** ppBuffer);
}

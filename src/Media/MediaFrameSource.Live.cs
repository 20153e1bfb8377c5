/*
 * The live sources of MediaFrameSource: a camera (Windows.Media.Capture) or a window
 * (Windows.Graphics.Capture). Each keeps only the latest captured picture, converted to bottom-up
 * RGBA, with its time; ReadFrame hands out a copy of it, or null until the first one has arrived.
 * Dispose stops the capture.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace TelsaTix.Media;

internal sealed partial class MediaFrameSource
{
    /// <summary>The virtual camera's own device, which must not feed itself.</summary>
    private const string VirtualCameraName = "Unity Video Capture";

    private readonly object _liveGate = new();
    private byte[]? _livePixels;
    private int _liveWidth;
    private int _liveHeight;
    private long _liveTime;
    /// <summary>Stops and releases the capture; null for an image or once stopped.</summary>
    private Action? _stopLive;

    /// <summary>Opens the first camera that is not the virtual camera. Blocks until it streams.</summary>
    public static MediaFrameSource OpenCamera()
    {
        var source = new MediaFrameSource();
        source.StartCameraAsync().GetAwaiter().GetResult();
        return source;
    }

    /// <summary>Starts capturing the picked window or screen. Blocks until the capture runs.</summary>
    public static MediaFrameSource OpenWindow(GraphicsCaptureItem item)
    {
        var source = new MediaFrameSource();
        source.StartWindowCapture(item);
        return source;
    }

    private async Task StartCameraAsync()
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        var group = groups.FirstOrDefault(g => g.DisplayName != VirtualCameraName &&
            g.SourceInfos.Any(info => info.SourceKind == MediaFrameSourceKind.Color))
            ?? throw new InvalidOperationException("未找到可用的摄像头");
        var capture = new MediaCapture();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            });
            var color = capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            var reader = await capture.CreateFrameReaderAsync(color, MediaEncodingSubtypes.Bgra8);
            reader.FrameArrived += (sender, _) =>
            {
                using var frame = sender.TryAcquireLatestFrame();
                var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
                if (bitmap is not null) KeepLatest(bitmap, frame!.SystemRelativeTime?.Ticks ?? 0);
            };
            _stopLive = () =>
            {
                reader.StopAsync().AsTask().GetAwaiter().GetResult();
                reader.Dispose();
                capture.Dispose();
            };
            if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success)
                throw new InvalidOperationException("摄像头无法开始取帧");
        }
        catch
        {
            if (_stopLive is null) capture.Dispose();
            Dispose();
            throw;
        }
    }

    private void StartWindowCapture(GraphicsCaptureItem item)
    {
        var device = CreateDirect3DDevice();
        var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        var session = pool.CreateCaptureSession(item);
        var size = item.Size;
        pool.FrameArrived += async (sender, _) =>
        {
            try
            {
                using var frame = sender.TryGetNextFrame();
                if (frame is null) return;
                // A resized window gets a pool of its new size, so the next frames follow it.
                if (frame.ContentSize != size)
                {
                    size = frame.ContentSize;
                    sender.Recreate(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                }
                using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface);
                KeepLatest(bitmap, frame.SystemRelativeTime.Ticks);
            }
            // A frame that cannot be copied (the capture is closing, the window went away) is
            // skipped; the next one replaces it.
            catch (Exception) { }
        };
        _stopLive = () =>
        {
            session.Dispose();
            pool.Dispose();
            device.Dispose();
        };
        session.StartCapture();
    }

    /// <summary>Copies the picture out of the capture's bitmap, which goes back to the capture.</summary>
    private void KeepLatest(SoftwareBitmap bitmap, long time)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        var bgra = new byte[width * height * 4];
        bitmap.CopyToBuffer(bgra.AsBuffer());
        var rgba = ConvertBgraTopDownToRgbaBottomUp(bgra, width, height);
        lock (_liveGate)
        {
            if (_stopLive is null) return;
            _livePixels = rgba;
            _liveWidth = width;
            _liveHeight = height;
            _liveTime = time;
        }
    }

    private Frame? ReadLiveFrame(out long timestamp100ns)
    {
        lock (_liveGate)
        {
            timestamp100ns = _liveTime;
            if (_livePixels is null) return null;
            var frame = new Frame(_liveWidth, _liveHeight);
            Marshal.Copy(_livePixels, 0, frame.BufferPtr, _livePixels.Length);
            return frame;
        }
    }

    private void StopLive()
    {
        Action? stop;
        lock (_liveGate)
        {
            stop = _stopLive;
            _stopLive = null;
            _livePixels = null;
        }
        stop?.Invoke();
    }

    // ---- Direct3D device for Windows.Graphics.Capture ----

    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_SDK_VERSION = 7;
    private static readonly Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
        IntPtr featureLevels, uint featureLevelCount, uint sdkVersion, out IntPtr device, IntPtr featureLevel,
        IntPtr immediateContext);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    private static IDirect3DDevice CreateDirect3DDevice()
    {
        Marshal.ThrowExceptionForHR(D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero,
            D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0, D3D11_SDK_VERSION, out var d3dDevice, IntPtr.Zero, IntPtr.Zero));
        try
        {
            var iid = IID_IDXGIDevice;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3dDevice, in iid, out var dxgiDevice));
            try
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var inspectable));
                try
                {
                    return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                }
                finally
                {
                    Marshal.Release(inspectable);
                }
            }
            finally
            {
                Marshal.Release(dxgiDevice);
            }
        }
        finally
        {
            Marshal.Release(d3dDevice);
        }
    }
}

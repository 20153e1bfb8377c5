/*
 * Decodes a still image once through Windows Runtime imaging into bottom-up RGBA bytes and hands
 * them out as a single unmanaged Frame. Open runs the decode synchronously and rejects zero sizes.
 * ReadFrame then copies the pixels into a new Frame that the caller owns and drops the managed
 * copy, so only the first call yields a frame. ConvertToBottomUpRgba is a separate pointer routine
 * that flips rows and swaps channels from a source with any row stride.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace TelsaTix.Media;

/// <summary>
/// 媒体源：静态图片(WIC)。视频由 <see cref="VideoFrameSource"/>
/// 自己驱动解码循环，不复用单帧源接口。
/// </summary>
internal sealed partial class MediaFrameSource : IDisposable
{
    /// <summary>图片扩展名白名单。</summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
    };
    /// <summary>
    /// Holds width*height*4 bytes of unmanaged memory for one RGBA frame. The owner must call
    /// Dispose, and Span is valid only until then.
    /// </summary>
    public sealed class Frame : IDisposable
    {
        internal Frame(int width, int height)
        {
            Width = width;
            Height = height;
            _length = width * height * 4;
            BufferPtr = Marshal.AllocHGlobal(_length);
        }

        public int Width { get; }
        public int Height { get; }
        public IntPtr BufferPtr { get; private set; }

        public unsafe ReadOnlySpan<byte> Span => new((void*)BufferPtr, _length);

        public void Dispose()
        {
            // Zeroing the pointer after freeing makes a second Dispose do nothing.
            if (BufferPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(BufferPtr);
                BufferPtr = IntPtr.Zero;
            }
        }

        private int _length;
    }


    public int Width => _width;
    public int Height => _height;

    /// <summary>打开图片文件(视频由 <see cref="VideoFrameSource"/> 处理)。</summary>
    public static MediaFrameSource Open(string path)
    {
        var source = new MediaFrameSource();
        try
        {
            source.OpenImage(path);

            if (source._width <= 0 || source._height <= 0)
            {
                throw new InvalidOperationException("解码出的媒体尺寸无效");
            }
            return source;
        }
        catch
        {
            // Any failure during the decode or the size check disposes the half-built source
            // before the exception is rethrown.
            source.Dispose();
            throw;
        }
    }

    /// <summary>加载图片并转换为"自底向上"RGBA。</summary>
    private void OpenImage(string path)
    {
        // Blocks the calling thread until the asynchronous decode has finished.
        var (pixels, w, h) = OpenImageAsync(path).GetAwaiter().GetResult();
        _imagePixels = pixels;
        _width = w;
        _height = h;
    }

    /// <summary>The filter's shared memory: 3840×2160×8 bytes, that is this many RGBA pixels.</summary>
    private const long MaxImagePixels = 3840L * 2160 * 8 / 4;

    private byte[]? _imagePixels;
    private int _width;
    private int _height;

    /// <summary>WinRT 异步解码。</summary>
    private static async Task<(byte[] Pixels, int Width, int Height)> OpenImageAsync(string path)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using var access = await file.OpenReadAsync();
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(access);
        // Oriented sizes are used because the pixel data is requested with EXIF orientation
        // applied. A rotated photo therefore reports swapped width and height that match the
        // returned pixels.
        int w = (int)decoder.OrientedPixelWidth;
        int h = (int)decoder.OrientedPixelHeight;

        // The virtual camera's shared memory holds at most MaxImagePixels, so a larger picture is
        // decoded scaled down to fit, keeping its aspect ratio; a smaller one keeps its native
        // size. The scaled size is given in the stored orientation, which a rotated photo swaps.
        var transform = new BitmapTransform();
        double scale = Math.Sqrt(MaxImagePixels / ((double)w * h));
        if (scale < 1)
        {
            transform.ScaledWidth = (uint)(decoder.PixelWidth * scale);
            transform.ScaledHeight = (uint)(decoder.PixelHeight * scale);
            (w, h) = w == decoder.PixelWidth
                ? ((int)transform.ScaledWidth, (int)transform.ScaledHeight)
                : ((int)transform.ScaledHeight, (int)transform.ScaledWidth);
        }

        // Alpha is ignored and colours are converted to sRGB.
        PixelDataProvider pixelProvider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        byte[] bottomUp = ConvertBgraTopDownToRgbaBottomUp(pixelProvider.DetachPixelData(), w, h);
        return (bottomUp, w, h);
    }

    public Frame? ReadFrame(out long timestamp100ns)
    {
        timestamp100ns = 0;

        if (_imagePixels != null)
        {
            var frame = new Frame(_width, _height);
            // Copies the whole array into the frame's unmanaged buffer, then drops the managed
            // array so any later call returns null.
            Marshal.Copy(_imagePixels, 0, frame.BufferPtr, _imagePixels.Length);
            _imagePixels = null;
            return frame;
        }

        // 视频由 VideoFrameSource 自己驱动,此处不处理。
        return _stopLive is not null ? ReadLiveFrame(out timestamp100ns) : null;
    }

    /// <summary>A packed top-down BGRA picture as a new packed bottom-up RGBA array.</summary>
    internal static unsafe byte[] ConvertBgraTopDownToRgbaBottomUp(byte[] bgra, int width, int height)
    {
        var rgba = new byte[width * height * 4];
        fixed (byte* src = bgra)
        fixed (byte* dst = rgba)
        {
            ConvertToBottomUpRgba(src, width * 4, width, height, true, dst);
        }
        return rgba;
    }

    internal static unsafe void ConvertToBottomUpRgba(
        byte* src, int srcStride, int width, int height, bool srcTopDown, byte* dst)
    {
        // srcStride may include padding at the end of each row, while the destination is packed at
        // width*4 bytes per row.
        long dstStride = (long)width * 4;

        for (int row = 0; row < height; row++)
        {
            byte* srcRow = src + (long)row * srcStride;
            // With a top-down source, source row 0 lands in the last destination row; for example,
            // height 4 sends row 0 to row 3. Otherwise rows keep their order.
            int dstRowIdx = srcTopDown ? (height - 1 - row) : row;
            byte* dstRow = dst + dstRowIdx * dstStride;
            byte* end = dstRow + dstStride;

            // BGRA → RGBA：每 4 字节交换 B/R，alpha 恒 255。
            while (dstRow < end)
            {
                dstRow[0] = srcRow[2];
                dstRow[1] = srcRow[1];
                dstRow[2] = srcRow[0];
                dstRow[3] = 255;
                srcRow += 4;
                dstRow += 4;
            }
        }
    }

    public void Dispose()
    {
        _imagePixels = null;
        StopLive();
    }
}

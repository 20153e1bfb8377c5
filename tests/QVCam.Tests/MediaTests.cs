using TelsaTix.Media;
using Xunit;

namespace TelsaTix.Tests;

public class MediaTests
{
    /// <summary>A bottom-up RGBA frame whose pixel at (x, row) is (x, row, 100, 255).</summary>
    private static byte[] Gradient(int width, int height)
    {
        var frame = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            for (int x = 0; x < width; x++)
                frame.AsSpan((row * width + x) * 4, 4).SetValues((byte)x, (byte)row, 100, 255);
        return frame;
    }

    private static byte[] Pixel(ReadOnlySpan<byte> frame, int width, int x, int row) =>
        frame.Slice((row * width + x) * 4, 4).ToArray();

    [Fact]
    public void Compositor_blends_a_premultiplied_top_down_overlay_stretched_to_the_frame()
    {
        var frame = new byte[4 * 2 * 4];
        frame.AsSpan().Fill(200);
        // 2x1 overlay, B,G,R,A premultiplied: left half half-transparent blue, right half clear.
        var overlay = new FrameOverlay { Width = 2, Height = 1, Pixels = [128, 0, 0, 128, 0, 0, 0, 0] };
        var result = new FrameOverlayCompositor().Composite(frame, 4, 2, overlay);
        byte[] blended = [(byte)((200 * 127 + 127) / 255), (byte)((200 * 127 + 127) / 255), (byte)(128 + (200 * 127 + 127) / 255), 255];
        foreach (int row in new[] { 0, 1 })
        {
            Assert.Equal(blended, Pixel(result, 4, 0, row));
            Assert.Equal(blended, Pixel(result, 4, 1, row));
            Assert.Equal(new byte[] { 200, 200, 200, 200 }, Pixel(result, 4, 3, row));
        }

        // A stretched 1x2 overlay whose top row is opaque red lands on the frame's top row, the last one.
        var top = new FrameOverlay { Width = 1, Height = 2, Pixels = [0, 0, 255, 255, 0, 0, 0, 0], PreviewMode = 1 };
        result = new FrameOverlayCompositor().Composite(frame, 4, 2, top);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(result, 4, 2, 1));
        Assert.Equal(new byte[] { 200, 200, 200, 200 }, Pixel(result, 4, 2, 0));
    }

    [Fact]
    public void Compositor_maps_the_frame_onto_the_overlay_where_the_preview_shows_the_picture()
    {
        // A 4x2 overlay whose columns are marked 1..4 in red, opaque; the frame is a 2x2 picture.
        var overlay = new byte[4 * 2 * 4];
        for (int i = 0; i < 8; i++) overlay.AsSpan(i * 4, 4).SetValues(0, 0, (byte)(i % 4 + 1), 255);
        int[] Columns(int mode, bool whole = false)
        {
            var layer = new FrameOverlay { Width = 4, Height = 2, Pixels = overlay, PreviewMode = mode };
            var result = new FrameOverlayCompositor().Composite(Gradient(2, 2), 2, 2, layer, whole);
            return [Pixel(result, 2, 0, 0)[0], Pixel(result, 2, 1, 0)[0]];
        }
        // Fitted, the square picture sits in the middle two columns; stretched or live, it spans all four.
        Assert.Equal([2, 3], Columns(0));
        Assert.Equal([1, 3], Columns(1));
        Assert.Equal([1, 3], Columns(0, whole: true));

        // Filled and cropped, the square picture covers the 4x2 overlay: its middle rows get the
        // overlay, and its outer rows, hidden in the preview, stay as they were.
        var cropped = new FrameOverlayCompositor().Composite(Gradient(4, 4), 4, 4,
            new FrameOverlay { Width = 4, Height = 2, Pixels = overlay, PreviewMode = 2 }).ToArray();
        Assert.Equal([[0, 0, 100, 255], [1, 0, 0, 255], [1, 0, 0, 255], [0, 3, 100, 255]],
            Enumerable.Range(0, 4).Select(row => Pixel(cropped, 4, 0, row)));
    }

    [Fact]
    public void Compositor_passes_the_frame_through_without_a_usable_overlay()
    {
        var frame = Gradient(2, 2);
        var compositor = new FrameOverlayCompositor();
        Assert.Equal(frame, compositor.Composite(frame, 2, 2, null).ToArray());
        Assert.Equal(frame, compositor.Composite(frame, 2, 2, new FrameOverlay { Width = 2, Height = 2, Pixels = new byte[15] }).ToArray());
    }

    [Fact]
    public void Scaler_crops_when_zooming_in_adds_black_borders_when_zooming_out_and_passes_1_through()
    {
        var frame = Gradient(5, 5);
        var scaler = new FrameScaler();
        Assert.Equal(frame, scaler.Scale(frame, 5, 5, 1.0).ToArray());

        var zoomedIn = scaler.Scale(frame, 5, 5, 2.0).ToArray();
        Assert.Equal(Pixel(frame, 5, 2, 2), Pixel(zoomedIn, 5, 2, 2));
        Assert.Equal(Pixel(frame, 5, 1, 1), Pixel(zoomedIn, 5, 0, 0));
        Assert.Equal(Pixel(frame, 5, 3, 3), Pixel(zoomedIn, 5, 4, 4));

        var zoomedOut = scaler.Scale(frame, 5, 5, 0.5).ToArray();
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(zoomedOut, 5, 0, 0));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(zoomedOut, 5, 4, 2));
        Assert.Equal(Pixel(frame, 5, 0, 0), Pixel(zoomedOut, 5, 1, 1));
        Assert.Equal(Pixel(frame, 5, 2, 2), Pixel(zoomedOut, 5, 2, 2));
    }

    [Fact]
    public void Bgra_top_down_becomes_rgba_bottom_up()
    {
        byte[] bgra = [1, 2, 3, 0, 4, 5, 6, 0, 7, 8, 9, 0, 10, 11, 12, 0];
        Assert.Equal(new byte[] { 9, 8, 7, 255, 12, 11, 10, 255, 3, 2, 1, 255, 6, 5, 4, 255 },
            MediaFrameSource.ConvertBgraTopDownToRgbaBottomUp(bgra, 2, 2));
    }

    [Fact]
    public unsafe void Nv12_becomes_rgba_bottom_up()
    {
        // 4x2 picture, stride 6: the left 2x2 block is white (Y 235, U=V 128), the right one red
        // (Y 81, U 90, V 240), except that its bottom-right pixel is darker (Y 16, the same chroma).
        byte[] y = [235, 235, 81, 81, 0, 0, 235, 235, 81, 16, 0, 0];
        byte[] uv = [128, 128, 90, 240, 0, 0];
        var rgba = new byte[4 * 2 * 4];
        fixed (byte* py = y) fixed (byte* puv = uv) fixed (byte* dst = rgba)
            VideoFrameSource.ConvertNv12ToBottomUpRgba(py, puv, 6, 4, 2, dst);
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(rgba, 4, 0, 1));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 4, 2, 1));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 4, 2, 0));
        Assert.Equal(new byte[] { 179, 0, 0, 255 }, Pixel(rgba, 4, 3, 0));
    }
}

internal static class SpanExtensions
{
    public static void SetValues(this Span<byte> span, params byte[] values) => values.CopyTo(span);
}

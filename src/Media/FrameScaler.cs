/*
 * Returns either the caller's own span, when zoom is about 1, or a reused internal buffer. A
 * result therefore stays valid only until the next Scale call.
 */
namespace TelsaTix.Media;

/// <summary>
/// 软件缩放：把一帧按 zoom 系数以中心为基准缩放，输出尺寸与源相同。
/// zoom &lt; 1 → 四周留出等量黑边（完整显示、不裁切）；zoom &gt; 1 → 裁切放大。
/// 最近邻采样。源帧都是自底向上 RGBA，输出同样布局。纯内存、不依赖 GPU。
/// </summary>
internal sealed class FrameScaler
{
    private byte[] _buffer = Array.Empty<byte>();

    /// <param name="zoom">
    /// 放大倍数：&gt; 1 = 裁切放大、&lt; 1 = 等比缩小产生黑边。
    /// </param>
    public ReadOnlySpan<byte> Scale(ReadOnlySpan<byte> source, int width, int height, double zoom)
    {
        zoom = Math.Clamp(zoom, 0.5, 2.0);
        // A zoom within 1e-4 of 1 passes the source through untouched and skips the copy.
        if (Math.Abs(zoom - 1.0) < 1e-4)
        {
            return source;
        }

        int needed = checked(width * height * 4);
        // The buffer is reallocated only when the frame size changes. The checked multiply throws
        // if width*height*4 overflows.
        if (_buffer.Length != needed)
        {
            _buffer = new byte[needed];
        }

        // 采样公式等价于 cx + (x - cx) / zoom,整行的 sy / 越界判定可按行提出
        // 到内层循环之外 —— 整行越界就整块填黑,内层循环只剩 x 方向的工作。
        double cxF = (width - 1) * 0.5, cyF = (height - 1) * 0.5;
        for (int dy = 0; dy < height; dy++)
        {
            // Example with height 101 (cyF 50) and zoom 0.5: dy 0 gives sy -50 and a black row,
            // while dy 25 gives sy 0, so the whole source fits in the middle half. With zoom 2, dy
            // 0 gives sy 25, which crops.
            double sy = cyF + (dy - cyF) / zoom;
            int dstRow = dy * width * 4;
            if (sy < 0 || sy > height - 1)
            {
                // 整行填黑
                for (int x = 0; x < width; x++)
                {
                    int di = dstRow + x * 4;
                    _buffer[di] = 0; _buffer[di + 1] = 0; _buffer[di + 2] = 0; _buffer[di + 3] = 255;
                }
                continue;
            }
            // Rounding to the nearest source row is the nearest-neighbour sample. sy is already
            // within 0..height-1, so the row index stays in range.
            int srcRow = (int)Math.Round(sy) * width * 4;
            for (int dx = 0; dx < width; dx++)
            {
                double sx = cxF + (dx - cxF) / zoom;
                int di = dstRow + dx * 4;
                if (sx < 0 || sx > width - 1)
                {
                    _buffer[di] = 0; _buffer[di + 1] = 0; _buffer[di + 2] = 0; _buffer[di + 3] = 255;
                    continue;
                }
                int srcIdx = srcRow + (int)Math.Round(sx) * 4;
                source.Slice(srcIdx, 4).CopyTo(_buffer.AsSpan(di, 4));
            }
        }
        return _buffer;
    }
}

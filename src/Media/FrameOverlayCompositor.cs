/*
 * Alpha-blends an overlay image onto a bottom-up RGBA frame and stretches the overlay to the frame
 * size with nearest-neighbour sampling. The result lives in one reused buffer, and the next call
 * overwrites it.
 */
namespace TelsaTix.Media;

/// <summary>
/// 针对当前输出帧，把叠加层内容就地 alpha 合成。
/// </summary>
internal sealed class FrameOverlayCompositor
{
    private byte[] _buffer = Array.Empty<byte>();

    public ReadOnlySpan<byte> Composite(ReadOnlySpan<byte> rgbaBottomUp, int width, int height,
        FrameOverlay? overlay)
    {
        // If the overlay is absent, empty or too short for its stated size, the input span comes
        // back unchanged and nothing is copied.
        if (overlay == null || overlay.Width <= 0 || overlay.Height <= 0 ||
            overlay.Pixels.Length < overlay.Width * overlay.Height * 4)
        {
            return rgbaBottomUp;
        }

        int needed = checked(width * height * 4);
        if (_buffer.Length != needed)
        {
            _buffer = new byte[needed];
        }
        rgbaBottomUp.CopyTo(_buffer);

        // 目标帧是倒排的(y=0 在底部),叠加源是 top-down
        for (int y = 0; y < height; y++)
        {
            // Frame row y counts from the bottom, so it maps to overlay row
            // (height-1-y)*overlay.Height/height. With a height of 480 and an overlay height of
            // 240, y=0 reads overlay row 239. The long product keeps large sizes from overflowing
            // int.
            int oy = (int)((long)(height - 1 - y) * overlay.Height / height);
            int dstRow = y * width * 4;
            int srcRow = oy * overlay.Width * 4;
            for (int x = 0; x < width; x++)
            {
                int ox = (int)((long)x * overlay.Width / width);
                int oi = srcRow + ox * 4;
                int a = overlay.Pixels[oi + 3];
                if (a == 0)
                {
                    continue;
                }
                int di = dstRow + x * 4;
                int inv = 255 - a;
                // Overlay bytes are in B,G,R,A order and already multiplied by alpha, so each
                // output channel is overlay + frame*(255-a)/255, rounded. Math.Min caps the sum at
                // 255.
                _buffer[di] = (byte)Math.Min(255, overlay.Pixels[oi + 2] + (_buffer[di] * inv + 127) / 255);
                _buffer[di + 1] = (byte)Math.Min(255, overlay.Pixels[oi + 1] + (_buffer[di + 1] * inv + 127) / 255);
                _buffer[di + 2] = (byte)Math.Min(255, overlay.Pixels[oi] + (_buffer[di + 2] * inv + 127) / 255);
                _buffer[di + 3] = 255;
            }
        }
        return _buffer;
    }
}

/*
 * Alpha-blends an overlay image onto a bottom-up RGBA frame with nearest-neighbour sampling. The
 * frame covers the rectangle of the overlay where the preview shows the picture (see
 * FrameOverlay.PreviewMode), or the whole overlay for a live source, which has no preview picture.
 * The result lives in one reused buffer, and the next call overwrites it.
 */
namespace TelsaTix.Media;

/// <summary>
/// 针对当前输出帧，把叠加层内容就地 alpha 合成。
/// </summary>
internal sealed class FrameOverlayCompositor
{
    private byte[] _buffer = Array.Empty<byte>();

    public ReadOnlySpan<byte> Composite(ReadOnlySpan<byte> rgbaBottomUp, int width, int height,
        FrameOverlay? overlay, bool wholeOverlay = false)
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

        // The picture's rectangle in the overlay, centred: for example a 400×400 frame fitted in an
        // 800×600 overlay covers x 100..699; filled and cropped, it covers y -100..699.
        double scaleX = (double)overlay.Width / width, scaleY = (double)overlay.Height / height;
        double scale = overlay.PreviewMode == 2 ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
        bool stretch = wholeOverlay || overlay.PreviewMode == 1;
        int drawWidth = stretch ? overlay.Width : (int)Math.Round(width * scale);
        int drawHeight = stretch ? overlay.Height : (int)Math.Round(height * scale);
        int left = (overlay.Width - drawWidth) / 2, top = (overlay.Height - drawHeight) / 2;

        // 目标帧是倒排的(y=0 在底部),叠加源是 top-down
        for (int y = 0; y < height; y++)
        {
            // Frame row y counts from the bottom, so it maps to overlay row
            // top+(height-1-y)*drawHeight/height. With a height of 480 and a stretched overlay
            // height of 240, y=0 reads overlay row 239. The long product keeps large sizes from
            // overflowing int. Rows outside the overlay get nothing.
            int oy = top + (int)((long)(height - 1 - y) * drawHeight / height);
            if (oy < 0 || oy >= overlay.Height) continue;
            int dstRow = y * width * 4;
            int srcRow = oy * overlay.Width * 4;
            for (int x = 0; x < width; x++)
            {
                int ox = left + (int)((long)x * drawWidth / width);
                if (ox < 0 || ox >= overlay.Width) continue;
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

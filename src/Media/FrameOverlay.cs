/*
 * One captured picture of the window's overlay layer (watermark and annotations), which
 * FrameOverlayCompositor blends onto every output frame.
 */
namespace TelsaTix.Media;

/// <summary>
/// Pixels are B,G,R,A bytes with alpha premultiplied, rows top-down, Width*Height*4 of them: the
/// layout RenderTargetBitmap.GetPixelsAsync gives.
/// </summary>
internal sealed class FrameOverlay
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Pixels { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// How the preview places the picture in the layer, centred, by the preview mode box's index:
    /// 1 stretches it over the layer, 2 fills the layer and crops, anything else fits it inside.
    /// </summary>
    public int PreviewMode { get; init; }
}

/*
 * Builds a render context for a WriteableBitmap. It pairs the bitmap with the Image that shows it
 * and a texture cache, and takes the viewport size from the bitmap's pixel dimensions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Quasalia.Controls.SciChart.Rendering.HighSpeedRasterizer
{
    internal static class WriteableBitmapRenderSurfaceExtensions
    {
        internal static WriteableBitmapRenderContext GetRenderContext(this WriteableBitmap writeableBitmap, Image image, TextureCache textureCache)
        {
            return new WriteableBitmapRenderContext(image, writeableBitmap, new Size(writeableBitmap.PixelWidth, writeableBitmap.PixelHeight), textureCache);
        }
    }
}

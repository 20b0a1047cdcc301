/*
 * Wraps an existing WriteableBitmap as a sprite and exposes its pixel width and height as float
 * sizes.
 */
using System.Windows.Media.Imaging;
using Quasalia.Controls.SciChart.Rendering.Common;

namespace Quasalia.Controls.SciChart.Rendering.HighSpeedRasterizer
{
    /// <summary>
    /// Represents a <see cref="ISprite2D"/> which is backed by a WriteableBmtp
    /// </summary>
    internal class WriteableBitmapSprite2D : ISprite2D
    {
        private readonly WriteableBitmap _wbmp;

        public WriteableBitmapSprite2D(WriteableBitmap wbmp)
        {
            _wbmp = wbmp;

            // The size is read once here. The bitmap field is readonly and a WriteableBitmap's
            // pixel size is fixed, so these values stay accurate.
            Width = _wbmp.PixelWidth;
            Height = _wbmp.PixelHeight;
        }

        public WriteableBitmap WriteableBitmap 
        {
            get { return _wbmp; }
        }


        /// <summary>
        /// Dispose leaves the wrapped bitmap untouched.
        /// </summary>
        public void Dispose()
        {
        }
        

        public float Width { get; private set; }

        public float Height { get; private set; }
    }
}

/*
 * Draws a chart into a WriteableBitmap, which a stretched Image inside the base class's Grid
 * displays and which ignores input. RecreateSurface builds the bitmap from the control's truncated
 * actual size. NeedsResizing reports when the bitmap is missing or its pixel size no longer
 * matches. RecreateSurface must have run before GetRenderContext, because the context is built
 * from the current bitmap. Every context gets the same TextureCache instance, so cached textures
 * outlive a single context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Quasalia.Controls.SciChart.Common;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Licensing;
using Quasalia.Controls.SciChart.Rendering.Common;

namespace Quasalia.Controls.SciChart.Rendering.HighSpeedRasterizer
{
    [QuasaliaLicenseProvider(typeof(RenderSurfaceLicenseProvider))]
    public class HighSpeedRenderSurface : RenderSurfaceBase
    {
        /// <summary>
        /// RenderableBitmap to work with
        /// </summary>      
        private WriteableBitmap _renderWriteableBitmap;

        private readonly TextureCache _textureCache = new TextureCache();
        private readonly Image _image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false // Doesn't receive any input events i.e. mouse
        };

        public HighSpeedRenderSurface()
        {
            // Pixel snapping is set on the control, the grid and the image together, so the bitmap
            // lines up with device pixels at every level.
            Device.SetSnapsToDevicePixels(this,  true);
            Device.SetSnapsToDevicePixels(Grid,  true);
            Device.SetSnapsToDevicePixels(_image,true);
            Grid.Children.Add(_image);
        }

        public override IRenderContext2D GetRenderContext()
        {
            // Each call wraps the current bitmap in a new context, together with the displaying
            // Image and the shared cache.
            return _renderWriteableBitmap.GetRenderContext(_image, _textureCache);
        }

        public override bool NeedsResizing
        {
            // Widths are truncated before comparing. An ActualWidth of 300.7 matches a 300-pixel
            // bitmap, so no resize is reported.
            get { return _renderWriteableBitmap == null || (_renderWriteableBitmap.PixelWidth != (int)ActualWidth || _renderWriteableBitmap.PixelHeight != (int)ActualHeight); }
        }

        public override bool IsSizeValidForDrawing // Check size makes sense for use
        {
            // Sizes that are zero or not real numbers, such as NaN, are rejected here.
            get { return ActualWidth != 0 && ActualHeight != 0 &&
                                             ActualWidth.IsRealNumber() &&
                                             ActualHeight.IsRealNumber(); }
        }

        public override void RecreateSurface()
        {
            // A width of 0.5 truncates to 0, so a 1x1 bitmap is made. NeedsResizing then compares
            // 1 with 0 and keeps reporting true.
            if ((int)ActualWidth == 0 || (int)ActualHeight == 0)
            {
                // If there is zero width or height we'll create a pixel writeable bitmap as WriteableBitmap does not allow 
                // creation of zero sized bitmaps
                _renderWriteableBitmap = CreateWriteableBitmap(1, 1);
                return;
            }

            _renderWriteableBitmap = CreateWriteableBitmap((int)ActualWidth, (int)ActualHeight);
        }

        private static WriteableBitmap CreateWriteableBitmap(int width, int height)
        {
            return BitmapFactory.New(width, height);
        }

        internal Image Image
        {
            get { return _image; }
        }
    }
}

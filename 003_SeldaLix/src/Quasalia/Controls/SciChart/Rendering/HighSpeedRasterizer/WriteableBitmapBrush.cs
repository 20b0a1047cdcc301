/*
 * Immutable brush value for the high-speed rasterizer. It pairs a colour with a caller-supplied
 * integer colour code and an alpha-blend flag, and marks colours with zero alpha as transparent.
 */
using System.Windows.Media;

using Quasalia.Controls.SciChart.Rendering.Common;

namespace Quasalia.Controls.SciChart.Rendering.HighSpeedRasterizer
{
    internal struct WriteableBitmapBrush : IBrush2D
    {
        private Color _color;
        private int _colorCode;
        private bool _alphaBlend;
        private bool _isTransparent;

        internal WriteableBitmapBrush(Color color, int colorCode, bool alphaBlend)
        {
            _isTransparent = color.A == 0;
            _color = color;
            // The code is stored as given; this constructor never derives it from the colour.
            _colorCode = colorCode;
            _alphaBlend = alphaBlend;
        }

        public Color Color
        {
            get { return _color; }
        }


        public int ColorCode
        {
            get { return _colorCode; }
        }

        public bool AlphaBlend
        {
            get { return _alphaBlend; }
        }

        public bool IsTransparent
        {
            get { return _isTransparent; }
        }

        public void Dispose()
        {
            //no-op
        }
    }
}

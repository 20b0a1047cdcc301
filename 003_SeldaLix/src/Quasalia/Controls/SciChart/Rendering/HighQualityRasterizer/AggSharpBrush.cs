/*
 * Immutable brush for the high-quality rasterizer. It stores the colour with its alpha scaled by
 * an opacity factor, plus flags telling callers whether to alpha-blend and whether the colour was
 * transparent.
 */
using System.Windows.Media;

using Quasalia.Controls.SciChart.Rendering.Common;

namespace Quasalia.Controls.SciChart.Rendering.HighQualityRasterizer
{
    internal struct AggSharpBrush : IBrush2D
    {
        private Color _color;
        private bool _alphaBlend;
        private bool _isTransparent;

        internal AggSharpBrush(Color color, bool alphaBlend, double opacity = 1)
        {
            // Transparency is read from the alpha before opacity scaling. An opaque colour with
            // opacity 0 therefore ends with alpha 0 but IsTransparent false.
            _isTransparent = (color.A == 0);
            // The cast truncates: alpha 255 with opacity 0.3 gives 76.5, stored as 76.
            _color = Color.FromArgb((byte)(color.A * opacity), color.R, color.G, color.B);
            _alphaBlend = alphaBlend;
        }

        public Color Color
        {
            get { return _color; }
        }

        public int ColorCode
        {
            // This brush has no colour code and always reports -1.
            get { return -1; }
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
            
        }
    }
}

/*
 * Cache key for textures. It works in one of two modes: keyed by a FrameworkElement, or by a size
 * plus a brush. In size-and-brush mode a LinearGradientBrush is compared by value, using its start
 * point, end point and ordered stops, so separately built but identical gradients share a key. Any
 * other brush falls back to its own GetHashCode and Equals.
 */
using System.Windows;
using System.Windows.Media;

namespace Quasalia.Controls.SciChart.Rendering
{
    internal class TextureKey
    {
        private readonly Size _size;
        private readonly Brush _brush;
        private readonly FrameworkElement _frameworkElement;

        public TextureKey(Size size, Brush brush)
        {
            _size = size;
            _brush = brush;
        }

        public TextureKey(FrameworkElement frameworkElement)
        {
            _frameworkElement = frameworkElement;
        }

        public override int GetHashCode()
        {
            // Element keys hash and compare only by the element; size and brush are unset in this
            // mode.
            if (_frameworkElement != null)
            {
                return _frameworkElement.GetHashCode();
            }

            // Because XOR is used, a square size such as 16x16 contributes 0 to the hash.
            var hashCode = _size.Width.GetHashCode() ^ _size.Height.GetHashCode();
            var brush = _brush as LinearGradientBrush;
            if (brush != null)
            {
                // XOR ignores order, so the same stops in a different order hash alike, even
                // though Equals treats them as different.
                foreach (var brushStop in brush.GradientStops)
                {
                    hashCode ^= brushStop.Color.GetHashCode();
                    hashCode ^= brushStop.Offset.GetHashCode();
                }
                hashCode ^= brush.StartPoint.GetHashCode();
                hashCode ^= brush.EndPoint.GetHashCode();
            }
            else
            {
                hashCode ^= _brush.GetHashCode();
            }
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            var otherKey = obj as TextureKey;
            if (otherKey == null)
                return false;

            // When this key holds an element, a size-and-brush key on the other side compares its
            // null element and is unequal.
            if (_frameworkElement != null)
            {
                return _frameworkElement.Equals(otherKey._frameworkElement);
            }

            // Sizes must match exactly, with no tolerance.
            if (otherKey._size.Width != _size.Width)
                return false;
            if (otherKey._size.Height != _size.Height)
                return false;
            var thisBrush = _brush as LinearGradientBrush;
            if (thisBrush != null)
            {
                // A gradient key never equals a key whose brush is not a linear gradient.
                if (otherKey._brush as LinearGradientBrush == null)
                    return false;
                
                var otherBrush = (LinearGradientBrush) otherKey._brush;

                if (thisBrush.StartPoint != otherBrush.StartPoint)
                    return false;
                if (thisBrush.EndPoint != otherBrush.EndPoint)
                    return false;

                var thisStops = thisBrush.GradientStops;
                var otherStops = otherBrush.GradientStops;
                if (thisStops.Count != otherStops.Count)
                    return false;
                // Stops are compared pairwise by index, so both the order and the count must
                // match.
                for (var stopId = 0; stopId < thisStops.Count; stopId++)
                {
                    var thisStop = thisStops[stopId];
                    var otherStop = otherStops[stopId];
                    if (thisStop.Color != otherStop.Color)
                        return false;
                    if (thisStop.Offset != otherStop.Offset)
                        return false;
                }
                return true;
            }

            // Non-gradient brushes defer to the brush's own Equals.
            return _brush.Equals(otherKey._brush);
        }
    }
}

using System;
using Quasalia.Controls.SciChart.Common.Extensions;

namespace Quasalia.Controls.SciChart.Visuals.Axes
{
    /// <summary>
    /// Formats labels using an instance of a <see cref="TimeSpanAxis" />
    /// </summary>
    public class TimeSpanLabelFormatter : ILabelFormatter
    {
        private IAxis _parentAxis;

        /// <summary>
        /// Initializes an instance of this class 
        /// </summary>
        /// <param name="parentAxis">An instance of a <see cref="IAxis" /> that owns this label formatter</param>
        public virtual void Init(IAxis parentAxis)
        {
            _parentAxis = parentAxis;
        }

        /// <summary>
        /// Implement to act on the beginning of an axis draw pass
        /// </summary>
        public virtual void OnBeginAxisDraw() {}

        /// <summary>
        /// Returns the label text to be used when the mouse cursor is actively over the XAxis/YAxis
        /// </summary>
        /// <param name="dataValue">The mouse cursor position as data-value</param>
        /// <returns>A string containing the formatted value of dataValue</returns>
        public virtual string FormatCursorLabel(IComparable dataValue)
        {
            // Unlike FormatLabel, there is no axis type check here. Init must have run first, or
            // _parentAxis is null and this throws.
            return dataValue.ToDateTime().ToString(_parentAxis.CursorTextFormatting);
        }
        
        /// <summary>
        /// Returns the label text to be used for the given data-value, for a major tick
        /// </summary>
        /// <param name="dataValue">The major tick position as data-value</param>
        /// <returns>A string containing the formatted data-value</returns>
        public virtual string FormatLabel(IComparable dataValue)
        {
            // The type is checked on every call rather than in Init. Init accepts any axis, and a
            // mismatch only surfaces when a major tick is formatted.
            var axis = _parentAxis as TimeSpanAxis;
            if (axis == null)
                throw new InvalidOperationException("The TimeSpanLabelFormatter is only valid on instances of TimeSpanAxis");

            // The value is formatted as a DateTime, so TextFormatting must be a DateTime format
            // string.
            return dataValue.ToDateTime().ToString(axis.TextFormatting);
        }
    }
}

namespace Quasalia.Controls.SciChart.ChartModifiers
{
    /// <summary>
    /// Represents a NullModifier, a ChartModifier which does nothing.
    /// The NullModifier is useful when you want to pass mouse events to the parent control (the parent chart)
    /// </summary>
    public class NullModifier : ChartModifierBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NullModifier"/> class.
        /// </summary>
        public NullModifier()
        {            
        }
    }
}

/*
 * Enumerations for pan-or-zoom actions, axis drag behaviour, clipping modes and target frameworks,
 * each numbered explicitly from zero.
 */
namespace Quasalia.Controls.SciChart
{
    public enum ActionType
    {
        Pan = 0,
        Zoom = 1,
    }
    public enum AxisDragModes
    {
        Scale = 0,
        Pan = 1,
    }
    public enum ClipMode
    {
        /// <summary>
        /// Being zero, an unset ClipMode field defaults to None.
        /// </summary>
        None = 0,
        StretchAtExtents = 1,
        ClipAtMin = 2,
        ClipAtMax = 3,
        ClipAtExtents = 4,
    }
    public enum FrameworkVisibility
    {
        All = 0,
        Wpf = 1,
        Silverlight = 2,
    }
}

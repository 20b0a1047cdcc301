using System;
using System.Collections.Generic;
using System.Windows;
using Quasalia.Controls.SciChart.Utility;
using Quasalia.Controls.SciChart.Visuals;
using Quasalia.Controls.SciChart.Visuals.Axes;

namespace Quasalia.Controls.SciChart.ChartModifiers
{
    /// <summary>
    /// A ChartModifier that provides Zooming or Panning in the X, Y or XY direction when the mouse wheel is scrolled. 
    /// Holding Ctrl or Shift while scrolling pans in the Y or X direction instead.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class MouseWheelZoomModifier : ChartModifierBase
    {
        /// <summary>
        /// Holds PerformZoom or PerformPan. The ActionType property-changed callback keeps it in
        /// step with ActionType.
        /// </summary>
        private Action<Point, double> _performAction;
        private double _growFactor;

        /// <summary>
        /// Defines a Dependency Property for the <see cref="MouseWheelZoomModifier.XyDirection"/> property
        /// </summary>
        public static readonly DependencyProperty XyDirectionProperty = DependencyProperty.Register(
            "XyDirection", typeof(XyDirection), typeof(MouseWheelZoomModifier), new PropertyMetadata(XyDirection.XYDirection));

        /// <summary>
        /// Gets or sets a <see cref="XyDirection"/> defining whether this <see cref="MouseWheelZoomModifier" /> will 
        /// respond to mousewheel events in the X,Y or XY direction
        /// </summary>
        public XyDirection XyDirection
        {
            get { return (XyDirection)GetValue(XyDirectionProperty); }
            set { SetValue(XyDirectionProperty, value); }
        }

        /// <summary>
        /// Defines a Dependency Property for the <see cref="MouseWheelZoomModifier.ActionType"/> property
        /// </summary>
        public static readonly DependencyProperty ActionTypeProperty = DependencyProperty.Register(
            "ActionType", typeof(ActionType), typeof(MouseWheelZoomModifier), new PropertyMetadata(ActionType.Zoom, (sender, args) =>
            {
                var modifier = sender as MouseWheelZoomModifier;
                var actionType = (ActionType)args.NewValue;
                if (modifier != null)
                {
                    // This callback runs only when ActionType actually changes, so the constructor
                    // must set PerformZoom to match the default Zoom.
                    modifier._performAction = actionType == ActionType.Zoom ? (Action<Point, double>) modifier.PerformZoom : modifier.PerformPan;
                }
            }));

        /// <summary>
        /// Gets or sets whether this <see cref="MouseWheelZoomModifier"/> will pan or zoom
        /// </summary>
        public ActionType ActionType
        {
            get { return (ActionType)GetValue(ActionTypeProperty); }
            set { SetValue(ActionTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Grow factor by which to scrollby or zoomby per mouse wheel notch. The 
        /// Grow factor is based on a unit range, between 0..1, so 0.1 means 10% of the Visible Range
        /// </summary>
        public double GrowFactor
        {
            get { return _growFactor; }
            set
            {
                // Zero and negative factors are rejected.
                Guard.Assert(value, "GrowFactor").IsGreaterThan(0d);
                _growFactor = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MouseWheelZoomModifier"/> class.
        /// </summary>
        public MouseWheelZoomModifier()
        {
            GrowFactor = 0.1;
            _performAction = PerformZoom;
        }

        /// <summary>
        /// Called when a mouse wheel event is provided
        /// </summary>
        /// <param name="e">The arguments to the mouse wheel event</param>
        public override void OnModifierMouseWheel(ModifierMouseArgs e)
        {
            base.OnModifierMouseWheel(e);
            e.Handled = true;

            using (ParentSurface.SuspendUpdates())
            {
                // WPF reports 120 per wheel notch, so one notch gives 1 or -1. The sign is
                // inverted: scrolling up (Delta +120) gives -1.
                var delta = -(e.Delta)/120d;

                var tempXyDirection = XyDirection;
                var tempActionType = ActionType;

                // Any modifier switches to panning for this event only. Ctrl pans Y and Shift pans
                // X; other modifiers pan in the configured direction. Setting ActionType swaps
                // _performAction through the callback.
                if (e.Modifier != MouseModifier.None)
                {
                    this.ActionType = ActionType.Pan;

                    if (e.Modifier == MouseModifier.Ctrl)
                    {
                        this.XyDirection = XyDirection.YDirection;
                    }
                    else if (e.Modifier == MouseModifier.Shift)
                    {
                        this.XyDirection = XyDirection.XDirection;
                    }
                }
                
                var modifierPoint = GetPointRelativeTo(e.MousePoint, ModifierSurface);
                _performAction(modifierPoint, delta);

                // Restoring both properties also restores _performAction, so later events without
                // modifiers act as configured.
                XyDirection = tempXyDirection;
                ActionType = tempActionType;
            }            
        }
        /// <summary>
        /// Performs a scroll by (pan) of the axes by the mouse wheel delta.
        /// </summary>
        private void PerformPan(Point mousePoint, double value)
        { 
            if (XyDirection == XyDirection.YDirection || XyDirection == XyDirection.XYDirection)
            {
                foreach (IAxis axis in YAxes)
                {
                    // The scroll is a share of the axis length in pixels. One notch down,
                    // GrowFactor 0.1 and height 300 scroll by 30.
                    var axisDimension = axis.IsHorizontalAxis ? axis.Width : axis.Height;

                    axis.Scroll(value * GrowFactor * axisDimension, ClipMode.None);
                }

                SciChartDebugLogger.Instance.WriteLine("Growing YRange: {0}", value);
            }

            if (XyDirection == XyDirection.XDirection || XyDirection == XyDirection.XYDirection)
            {
                foreach (IAxis axis in XAxes)
                    axis.ScrollBy((int)(value * 10));

                SciChartDebugLogger.Instance.WriteLine("Growing XRange: {0}", (int)value);
            }
        }

        /// <summary>
        /// Performs a scale by (zoom) of the axes around the mouse point by the mouse wheel delta.
        /// </summary>
        private void PerformZoom(Point mousePoint, double value)
        {
            var fraction = GrowFactor * value;
            if (XyDirection == XyDirection.YDirection || XyDirection == XyDirection.XYDirection)
            {
                PerformZoomBy(fraction, mousePoint, YAxes, "Growing YRange: {0}");
            }

            if (XyDirection == XyDirection.XDirection || XyDirection == XyDirection.XYDirection)
            {
                PerformZoomBy(fraction, mousePoint, XAxes, "Growing XRange: {0}");
            }
        }

        private void PerformZoomBy(double fraction, Point mousePoint, IEnumerable<IAxis> axisCollection, string logMessage)
        {
            foreach (IAxis axis in axisCollection)
            {
                GrowBy(mousePoint, axis, fraction);
            }
            SciChartDebugLogger.Instance.WriteLine(logMessage, fraction);
        }

        private void GrowBy(Point mousePoint, IAxis axis, double fraction)
        {
            var axisDimension = GetAxisDimension(axis);

            // Position is measured from the left on horizontal axes and from the bottom on
            // vertical ones, since screen Y grows downwards.
            var actualPosition = axis.IsHorizontalAxis ? mousePoint.X : axisDimension - mousePoint.Y;
            var percentage = actualPosition / axisDimension;

            // Splits the growth between the two ends by cursor position, and the nearer end grows
            // less. Width 400, X 100 and fraction 0.1 give 0.025 and 0.075.
            var growBy1 = percentage * fraction;
            var growBy2 = (1 - percentage) * fraction;

            // True for a rotated axis, meaning a horizontal Y axis or a vertical X axis.
            var axisFlippedAndXAxis = axis.IsHorizontalAxis && !axis.IsXAxis || !axis.IsHorizontalAxis && axis.IsXAxis;

            // Swap when exactly one of rotation and FlipCoordinates applies. When both apply they
            // cancel out.
            if (axisFlippedAndXAxis && !axis.FlipCoordinates || !axisFlippedAndXAxis && axis.FlipCoordinates)
                NumberUtil.Swap(ref growBy1, ref growBy2);

            axis.ZoomBy(growBy1, growBy2);
        }

        private double GetAxisDimension(IAxis axis)
        {
            var value = axis.IsHorizontalAxis ? axis.Width : axis.Height;
            var parentSurface = axis.ParentSurface as SciChartSurface;
            // A collapsed axis is not laid out, so the surface size stands in for its length.
            if (axis.Visibility == Visibility.Collapsed && parentSurface != null)
            {
                value = axis.IsHorizontalAxis ? parentSurface.ActualWidth : parentSurface.ActualHeight;
            }

            return value;
        }
    }
}

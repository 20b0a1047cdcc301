/*
 * Shows a marker, a tooltip label, an optional cross line and axis labels for each chart series
 * under the mouse, all as children of ModifierSurface. On each mouse move HandleMasterMouseMove
 * removes the previous markers and asks GetSeriesInfoAt for hit points. It centres a marker on
 * each hit point that lies inside RootGrid, attaches the labels and publishes the SeriesInfo list
 * through SeriesData. Shown markers are kept in _rolloverMarkers and placed labels in _overlays.
 * Each marker keeps its label in the RolloverLabel attached property, so a label is built once and
 * reused. Labels that would overlap are merged into one StackPanel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Model.DataSeries;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;

namespace Quasalia.Controls.SciChart.ChartModifiers
{
    /// <summary>
    /// A ChartModifier providing a Rollover physical marker and tooltip on Mouse-Hover for a chart series.
    /// </summary>
    public class RolloverModifier : TooltipModifierBase
    {
        /// <summary>
        /// Defines a Dependency Property for the <see cref="DrawVerticalLine"/> property
        /// </summary>
        public static readonly DependencyProperty DrawVerticalLineProperty = DependencyProperty.Register("DrawVerticalLine", typeof(bool), typeof(RolloverModifier), new PropertyMetadata(true));
        /// <summary>
        /// Attached to each rollover marker to hold the tooltip label built for it. AddRollover
        /// fills it only while it is null, so the label survives later mouse moves.
        /// OnTooltipLabelTemplateChanged replaces it.
        /// </summary>
        internal static readonly DependencyProperty RolloverLabelProperty = DependencyProperty.RegisterAttached("RolloverLabel", typeof(TemplatableControl), typeof(RolloverModifier), new PropertyMetadata(null));

        /// <summary>
        /// Markers currently on ModifierSurface. RemoveMarkers empties this list on every mouse
        /// move before it is refilled.
        /// </summary>
        private readonly List<FrameworkElement> _rolloverMarkers = new List<FrameworkElement>();
        /// <summary>
        /// Labels or merged label panels currently placed on ModifierSurface. PlaceOverlay checks
        /// new labels against these for overlap.
        /// </summary>
        private readonly List<FrameworkElement> _overlays = new List<FrameworkElement>();

        /// <summary>
        /// Reset for each mouse move, so the line and the axis overlay are drawn once per move. The
        /// first marker coordinate that reaches TryDrawLine wins; the raw mouse point is used only
        /// when no marker drew it.
        /// </summary>
        private bool _isLineDrawn;
        /// <summary>
        /// Replaced by a new Line on each draw. RemoveMarkers takes the last one off the surface.
        /// </summary>
        private Line _line;

        internal static Control GetRolloverLabel(DependencyObject o)
        {
            return (Control)o.GetValue(RolloverLabelProperty);
        }

        internal static void SetRolloverLabel(DependencyObject o, Control value)
        {
            o.SetValue(RolloverLabelProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RolloverModifier"/> class.
        /// </summary>
        public RolloverModifier()
        {
            DefaultStyleKey = typeof(RolloverModifier);
            // Gives SeriesData an object before the first mouse move, because
            // HandleMasterMouseMove assigns SeriesData.SeriesInfo without a null check.
            SetValue(SeriesDataProperty, new ChartDataObject { SeriesInfo = new ObservableCollection<SeriesInfo>() });
        }

        /// <summary>
        /// Gets or sets whether to draw the vertical line on mouse
        /// </summary>
        public bool DrawVerticalLine
        {
            get { return (bool)GetValue(DrawVerticalLineProperty); }
            set { SetValue(DrawVerticalLineProperty, value); }
        }

        /// <summary>
        /// When mouse leaves window, call ClearAll() to get rid of adorner and tooltip
        /// </summary>
        protected override void OnParentSurfaceMouseLeave()
        {
            // Marks the stored mouse point as undefined with NaN, since the mouse is no longer
            // over the surface.
            _currentPoint.X = _currentPoint.Y = double.NaN;
            ClearAll();
        }

        /// <summary>
        /// Clears the adorner, tooltips
        /// </summary>
        public override void OnDetached()
        {
            base.OnDetached();
            ClearAll();
        }

        protected override void OnIsEnabledChanged()
        {
            base.OnIsEnabledChanged();
            // Only markers and the line are removed here. Labels stay cached on the markers.
            RemoveMarkers();
        }

        protected override void OnSelectedSeriesChanged(IEnumerable<IRenderableSeries> oldSeries, IEnumerable<IRenderableSeries> newSeries)
        {
            base.OnSelectedSeriesChanged(oldSeries, newSeries);
            // Passes true so the labels cached on the old markers also leave _overlays and the
            // surface.
            RemoveMarkers(true);
        }

        protected override void ClearAll()
        {
            RemoveMarkers();

            ClearTooltipLabels();

            ClearAxesOverlay();
        }

        private void RemoveMarkers(bool removeLabels = false)
        {
            // The list is cleared even when no surface is attached, so stale markers are never
            // reused.
            if (ModifierSurface != null)
            {
                if (_line != null)
                {
                    this.ModifierSurface.Children.Remove(_line);
                }
                foreach (var marker in _rolloverMarkers)
                {
                    DetachRolloverMarker(marker, removeLabels);
                }
            }
            _rolloverMarkers.Clear();
        }

        protected override void HandleSlaveMouseMove(Point mousePoint)
        {
            HandleMasterMouseMove(mousePoint);
        }

        protected override void HandleMasterMouseMove(Point mousePoint)
        {
            var seriesCollection = ParentSurface.RenderableSeries;

            // Clears the previous move's markers and line first, so each move shows only the
            // current hits.
            RemoveMarkers();

            var seriesInfoCollection = new ObservableCollection<SeriesInfo>();

            if (seriesCollection != null)
            {
                // Reset only when there is a series collection. With none, the flag keeps its old
                // value.
                _isLineDrawn = false;

                foreach (var seriesInfo in GetSeriesInfoAt(mousePoint))
                {
                    var rolloverMarker = GetRolloverMarkerFrom(seriesInfo);
                    // ApplyRollover returns false when the marker is null or its point lies
                    // outside RootGrid. Such entries still reach SeriesInfo but get no marker.
                    if (ApplyRollover(seriesInfo, rolloverMarker, seriesInfo.XyCoordinate))
                    {
                        AttachSeriesMarker(rolloverMarker);
                    }

                    seriesInfoCollection.Add(seriesInfo);
                }

                var hasNoRolloverMarkers = _rolloverMarkers.IsNullOrEmpty();
                // Labels are shown for all markers only when the base class asks for tooltips.
                // With no markers, any leftover labels are cleared instead.
                if (HasToShowTooltip() && !hasNoRolloverMarkers)
                {
                    UpdateMarkers(_rolloverMarkers);
                }
                else if (hasNoRolloverMarkers)
                {
                    ClearTooltipLabels();
                }

                // Draws the line at the mouse point only if no series coordinate drew it above.
                // The _isLineDrawn flag guards this.
                TryUpdateOverlays(mousePoint);
            }

            SeriesData.SeriesInfo = seriesInfoCollection;
        }

        protected override IEnumerable<SeriesInfo> GetSeriesInfoAt(Point point, double hitTestRadius = 0)
        {
            // The base results go through SplitToSinglePointInfo. The loop in
            // HandleMasterMouseMove treats each resulting entry as needing its own marker.
            return base.GetSeriesInfoAt(point, hitTestRadius).SplitToSinglePointInfo();
        }

        protected override bool IsHitPointValid(HitTestInfo hitTestInfo)
        {
            // Besides the base test, both coordinates of the hit point must be defined. For Xyy
            // series the Y of the second point must be defined too.
            var isHitPointValid = base.IsHitPointValid(hitTestInfo)
                                  && hitTestInfo.HitTestPoint.X.IsDefined() && hitTestInfo.HitTestPoint.Y.IsDefined();
            if (hitTestInfo.DataSeriesType == DataSeriesType.Xyy)
            {
                isHitPointValid &= hitTestInfo.Y1HitTestPoint.Y.IsDefined();
            }

            return isHitPointValid;
        }

        private FrameworkElement GetRolloverMarkerFrom(SeriesInfo seriesInfo)
        {
            var bandSeriesInfo = seriesInfo as BandSeriesInfo;
            var bandSeries = seriesInfo.RenderableSeries as FastBandRenderableSeries;
            // The first line of a band series uses RolloverMarker1. Every other entry uses the
            // series' RolloverMarker.
            if (bandSeriesInfo != null && bandSeries != null && bandSeriesInfo.IsFirstSeries)
            {
                return bandSeries.RolloverMarker1;
            }
            return seriesInfo.RenderableSeries.RolloverMarker;
        }

        private bool ApplyRollover(SeriesInfo seriesInfo, FrameworkElement rolloverMarker, Point showRolloverAt)
        {
            var hasRolloverApplied = false;

            if (rolloverMarker != null)
            {
                hasRolloverApplied = TryAddRollover(seriesInfo, rolloverMarker, showRolloverAt);
                // Runs for any non-null marker, even one outside RootGrid. Only the first call in
                // a move can draw the line, because of _isLineDrawn.
                TryUpdateOverlays(showRolloverAt);
            }

            return hasRolloverApplied;
        }

        private bool TryAddRollover(SeriesInfo seriesInfo, FrameworkElement rolloverMarker, Point showRolloverAt)
        {
            // A marker whose coordinate lies outside RootGrid is neither positioned nor attached.
            var performAdd = RootGrid.IsPointWithinBounds(showRolloverAt);
            if (performAdd)
            {
                AddRollover(rolloverMarker, showRolloverAt, seriesInfo);
            }

            return performAdd;
        }

        private void AddRollover(FrameworkElement rolloverMarker, Point rolloverPoint, SeriesInfo seriesInfo)
        {
            var placedMarker = ShowRollover(rolloverMarker, rolloverPoint);
            // The DataContext is what AttachRolloverLabel later hands to the label, and what
            // OnTooltipLabelTemplateChanged uses to rebuild it.
            placedMarker.DataContext = seriesInfo;
            if (placedMarker.GetValue(RolloverLabelProperty) == null)
            {
                placedMarker.SetValue(RolloverLabelProperty,
                    CreateFromTemplate(TooltipLabelTemplate, TooltipLabelTemplateSelector, seriesInfo));
            }
        }

        private void TryUpdateOverlays(Point atPoint)
        {
            // Only the X coordinate is checked against the surface width. Y is not limited here.
            if (atPoint.X >= 0 && atPoint.X <= ModifierSurface.ActualWidth)
            {
                TryUpdateAxesLabels(atPoint);
                TryDrawLine(atPoint);
            }
        }

        private void TryDrawLine(Point showLineAt)
        {
            if (DrawVerticalLine && !_isLineDrawn)
            {
                // When the X axis is vertical, ShowVerticalLine draws a horizontal line instead.
                var isVerticalChart = !XAxis.IsHorizontalAxis;
                _isLineDrawn = ShowVerticalLine(showLineAt, isVerticalChart);
            }
        }

        private void TryUpdateAxesLabels(Point showAxesLabelsAt)
        {
            if (ShowAxisLabels)
            {
                // Rebuilds the axis labels when IsLabelsCacheActual reports the cache as stale.
                if (!IsLabelsCacheActual())
                {
                    RecreateLabels();
                }

                // Checked before TryDrawLine sets the flag. So the axis overlay moves with the
                // same point as the line, once per move.
                if (!_isLineDrawn)
                {
                    UpdateAxesOverlay(showAxesLabelsAt);
                }
            }
        }

        private bool ShowVerticalLine(Point hitPoint, bool isVerticalChart)
        {
            var isLineShown = false;
            // Needs a defined Y for a horizontal line on vertical charts and a defined X
            // otherwise. If neither holds, nothing is drawn and the flag stays false, so a later
            // point can try again.
            if (hitPoint.Y.IsDefined() && isVerticalChart || hitPoint.X.IsDefined() && !isVerticalChart)
            {
                _line = new Line();

                if (isVerticalChart)
                {
                    _line.X1 = 0;
                    _line.X2 = ModifierSurface.ActualWidth;
                    _line.Y1 = hitPoint.Y;
                    _line.Y2 = hitPoint.Y;
                }
                else
                {
                    _line.X1 = hitPoint.X;
                    _line.X2 = hitPoint.X;
                    _line.Y1 = 0;
                    _line.Y2 = ModifierSurface.ActualHeight;
                }

                _line.Style = LineOverlayStyle;

                // Keeps the line from taking mouse input, so it never blocks the markers or the
                // surface under it.
                _line.IsHitTestVisible = false;

                ModifierSurface.Children.Add(_line);
                isLineShown = true;
            }

            return isLineShown;
        }

        private FrameworkElement ShowRollover(FrameworkElement rolloverMarker, Point hitPoint)
        {
            if (rolloverMarker != null)
            {
                // Centres the marker on the point. For example, a 10×10 marker at (200, 80) gets
                // Left 195 and Top 75.
                Canvas.SetLeft(rolloverMarker, hitPoint.X - rolloverMarker.ActualWidth / 2);
                Canvas.SetTop(rolloverMarker, hitPoint.Y - rolloverMarker.ActualHeight / 2);
            }

            return rolloverMarker;
        }

        private void AttachSeriesMarker(FrameworkElement rolloverMarker)
        {
            AttachRolloverMarker(rolloverMarker);
            _rolloverMarkers.Add(rolloverMarker);
        }

        private void AttachRolloverMarker(FrameworkElement rolloverMarker)
        {
            if (rolloverMarker == null)
            {
                return;
            }
            ModifierSurface.Children.Add(rolloverMarker);
            rolloverMarker.MouseMove += OnRolloverMarkerMouseMove;
            rolloverMarker.MouseLeave += OnRolloverMarkerMouseLeave;
            // A left click uses the leave handler too, so clicking a marker hides its labels.
            rolloverMarker.MouseLeftButtonDown += OnRolloverMarkerMouseLeave;
        }

        private void DetachRolloverMarker(FrameworkElement rolloverMarker, bool removeLabels)
        {
            if (rolloverMarker == null)
            {
                return;
            }

            ModifierSurface.Children.Remove(rolloverMarker);
            rolloverMarker.MouseMove -= OnRolloverMarkerMouseMove;
            rolloverMarker.MouseLeave -= OnRolloverMarkerMouseLeave;
            rolloverMarker.MouseLeftButtonDown -= OnRolloverMarkerMouseLeave;

            if (removeLabels)
            {
                DetachRolloverLabel(rolloverMarker);
            }
        }

        private void OnRolloverMarkerMouseLeave(object sender, MouseEventArgs e)
        {
            ClearTooltipLabels();
        }

        private void OnRolloverMarkerMouseMove(object sender, MouseEventArgs e)
        {
            // The position is taken relative to ModifierSurface, the same space as the markers'
            // Canvas Left and Top.
            var hostSurface = ModifierSurface as UIElement;
            var hitPoint = e.GetPosition(hostSurface);

            ShowRolloverMarkersAt(hitPoint);
        }

        private void ShowRolloverMarkersAt(Point point)
        {
            var overlappedMarkers = GetRolloverMarkersAt(point);
            UpdateMarkers(overlappedMarkers);
        }

        private List<FrameworkElement> GetRolloverMarkersAt(Point point)
        {
            var markers = new List<FrameworkElement>();
            foreach (var rolloverMarker in _rolloverMarkers)
            {
                // Only markers whose box contains the pointer get labels, so hovering one marker
                // hides the labels of the others.
                if (GetRolloverMarkerRect(rolloverMarker).Contains(point))
                {
                    markers.Add(rolloverMarker);
                }
            }

            return markers;
        }

        private Rect GetRolloverMarkerRect(FrameworkElement rolloverMarker)
        {
            if (rolloverMarker == null)
            {
                return Rect.Empty;
            }

            var top = (double)rolloverMarker.GetValue(Canvas.TopProperty);
            var left = (double)rolloverMarker.GetValue(Canvas.LeftProperty);

            // The box uses the marker's set Width and Height. ShowRollover centres the marker with
            // ActualWidth and ActualHeight instead.
            return new Rect(left, top, rolloverMarker.Width, rolloverMarker.Height);
        }

        private void UpdateMarkers(List<FrameworkElement> overlappedMarkers)
        {
            // Each call starts from no labels, so only the given markers end up labelled.
            ClearTooltipLabels();

            if (overlappedMarkers.Count == 0)
            {
                return;
            }

            foreach (var rolloverMarker in overlappedMarkers)
            {
                AttachRolloverLabel(rolloverMarker);
            }
        }

        private void AttachRolloverLabel(FrameworkElement rolloverMarker)
        {
            if (rolloverMarker == null)
            {
                return;
            }

            var tooltipLabel = (FrameworkElement)rolloverMarker.GetValue(RolloverLabelProperty);
            if (tooltipLabel == null)
            {
                return;
            }

            tooltipLabel.DataContext = rolloverMarker.DataContext;

            var rolloverMarkerLeft = Canvas.GetLeft(rolloverMarker);
            var rolloverMarkerTop = Canvas.GetTop(rolloverMarker);

            // The marker's top-left corner is passed as the point. GetOverlayRect uses its Y only
            // when centring a merged panel.
            PlaceOverlay(tooltipLabel, rolloverMarker, new Point(rolloverMarkerLeft, rolloverMarkerTop));
        }

        private void PlaceOverlay(FrameworkElement displayedOverlay,
            FrameworkElement rolloverMarker, Point point)
        {
            var modifierRect = new Rect(0, 0, ModifierSurface.ActualWidth, ModifierSurface.ActualHeight);
            var rolloverRect = GetRolloverMarkerRect(rolloverMarker);

            var overlayRect = GetOverlayRect(displayedOverlay, point, rolloverRect, modifierRect);

            foreach (var overlay in _overlays)
            {
                var placedOverlayLeft = Canvas.GetLeft(overlay);
                var placedOverlayTop = Canvas.GetTop(overlay);

                var placedOverlayRect = new Rect(placedOverlayLeft, placedOverlayTop,
                    overlay.ActualWidth, overlay.ActualHeight);

                if (HasIntersection(placedOverlayRect, overlayRect))
                {
                    // Both labels go into one StackPanel and the panel is placed again. The
                    // recursion ends because MergeOverlays removes both from _overlays. The return
                    // follows at once, so the outer loop never steps on over the changed list,
                    // which would make the List enumerator throw.
                    var mergedOverlay = MergeOverlays(new[] { overlay, displayedOverlay });
                    PlaceOverlay(mergedOverlay, rolloverMarker, point);
                    return;
                }
            }

            Canvas.SetLeft(displayedOverlay, overlayRect.X);
            Canvas.SetTop(displayedOverlay, overlayRect.Y);

            (displayedOverlay.Parent as Panel).SafeRemoveChild(displayedOverlay);

            // The check keeps an element from being added to the surface twice.
            if (!ModifierSurface.Children.Contains(displayedOverlay))
            {
                ModifierSurface.Children.Add(displayedOverlay);
            }
            _overlays.Add(displayedOverlay);
        }

        private Rect GetOverlayRect(FrameworkElement displayedOverlay, Point point,
            Rect rolloverRect, Rect modifierRect)
        {
            double xOffset, yOffset;

            // Tooltips on the Y axis sit 3 units right of the marker and align with its bottom.
            // Otherwise yOffset centres the label vertically on the marker.
            if (ShowTooltipOn == TooltipMode.TooltipOnYAxis)
            {
                xOffset = 3;
                yOffset = 0;
            }
            else
            {
                xOffset = 0;
                yOffset = rolloverRect.Height / 2 + displayedOverlay.ActualHeight / 2;
            }


            var overlayLeft = rolloverRect.Right + xOffset;

            var hasMultipleOverlays = displayedOverlay is Panel && ((Panel)displayedOverlay).Children.Count > 1;

            // Example for the default mode: a 10×10 marker at Left 100, Top 50 and a 40×20 label
            // give yOffset 5 + 10 = 15. That gives Left 110 and Top 60 − 15 = 45, so the label
            // spans 45–65 around the marker centre at 55. A merged panel is centred on point.Y
            // instead.
            var overlayTop = hasMultipleOverlays ? point.Y - displayedOverlay.ActualHeight / 2 : rolloverRect.Bottom - yOffset + xOffset;

            var overlayRect = new Rect(overlayLeft, overlayTop, displayedOverlay.ActualWidth,
                displayedOverlay.ActualHeight);
            // Past the right edge, the label flips to the marker's left. In the example that is
            // 100 − 40 − 0 = 60.
            if (modifierRect.Right < overlayRect.Right)
            {
                overlayLeft = rolloverRect.Left - displayedOverlay.ActualWidth - xOffset;
            }
            // The bottom and top checks shift the label back inside the surface by the overflow,
            // plus xOffset in Y-axis mode.
            if (modifierRect.Bottom < overlayRect.Bottom)
            {
                var bottomOffset = overlayRect.Bottom - modifierRect.Bottom;
                overlayTop = overlayTop - bottomOffset - xOffset;
            }
            if (modifierRect.Top > overlayRect.Top)
            {
                var topOffset = modifierRect.Top - overlayRect.Top;
                overlayTop = overlayTop + topOffset + xOffset;
            }

            overlayRect.X = overlayLeft;
            overlayRect.Y = overlayTop;

            return overlayRect;
        }

        private static bool HasIntersection(Rect overlayRect1, Rect overlayRect2)
        {
            // Rect is a struct, so Intersect changes only this local copy. Rects that merely share
            // an edge give a zero-size rect, which is not Empty, so they count as intersecting.
            overlayRect1.Intersect(overlayRect2);
            return !overlayRect1.IsEmpty;
        }

        private FrameworkElement MergeOverlays(IEnumerable<FrameworkElement> overlays)
        {
            var mergedOverlay = new StackPanel();
            foreach (var overlay in overlays)
            {
                (overlay.Parent as Panel)?.Children.Remove(overlay);

                mergedOverlay.SafeAddChild(overlay);
                _overlays.Remove(overlay);
            }

            // The panel is measured and arranged here, before GetOverlayRect reads its ActualWidth
            // and ActualHeight.
            mergedOverlay.MeasureArrange();
            return mergedOverlay;
        }

        private void DetachRolloverLabel(FrameworkElement rolloverMarker)
        {
            if (rolloverMarker == null)
            {
                return;
            }

            var tooltipLabel = (FrameworkElement)rolloverMarker.GetValue(RolloverLabelProperty);
            if (tooltipLabel == null)
            {
                return;
            }

            // The label is removed from the tracking list as well as from the surface. The cached
            // label itself stays on the marker.
            this._overlays.Remove(tooltipLabel);

            if (ModifierSurface.Children.Contains(tooltipLabel))
            {
                ModifierSurface.Children.Remove(tooltipLabel);
            }
        }

        private void ClearTooltipLabels()
        {
            if (ModifierSurface == null)
            {
                return;
            }

            // Removes the placed labels and merged panels from the surface, then lets
            // DetachRolloverLabel remove each marker's own label.
            foreach (var overlay in _overlays)
            {
                if (ModifierSurface.Children.Contains(overlay))
                    ModifierSurface.Children.Remove(overlay);
            }

            _overlays.Clear();

            foreach (var rolloverMarker in _rolloverMarkers)
            {
                DetachRolloverLabel(rolloverMarker);
            }
        }

        protected override void OnTooltipLabelTemplateChanged()
        {
            if (ParentSurface != null && ParentSurface.RenderableSeries != null)
            {
                // Rebuilds the cached label only for series whose RolloverMarker already has a
                // DataContext, as AddRollover sets. Each new label is built from that DataContext
                // with the current template and selector.
                ParentSurface.RenderableSeries
                    .Where(series => series.RolloverMarker != null && series.RolloverMarker.DataContext != null)
                    .ForEachDo(series => series.RolloverMarker.SetValue(RolloverLabelProperty,
                        CreateFromTemplate(TooltipLabelTemplate, TooltipLabelTemplateSelector, series.RolloverMarker.DataContext)));
            }
        }
        protected override void OnAxisLabelTemplateChanged()
        {
            // Axis labels are rebuilt at once. Tooltip labels are rebuilt in
            // OnTooltipLabelTemplateChanged.
            RecreateLabels();
        }
    }
}

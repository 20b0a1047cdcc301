using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Quasalia.Controls.SciChart.Common.Extensions;
using Quasalia.Controls.SciChart.Numerics;
using Quasalia.Controls.SciChart.Numerics.GenericMath;
using Quasalia.Controls.SciChart.Utility;
using Quasalia.Controls.SciChart.Visuals;
using Quasalia.Controls.SciChart.Visuals.RenderableSeries;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    /// <summary>
    /// A base class in the Stacked Data Series family. Used as base for generic Stacked Data Series which must be defined based on X and Y types
    /// </summary>
    /// <typeparam name="TX"></typeparam>
    /// <typeparam name="TY"></typeparam>
    internal class StackedDataSeriesComponent<TX, TY> : IStackedDataSeries
        where TX : IComparable
        where TY : IComparable
    {
        /// <summary>
        /// These are static per closed generic type, so every component with the same TX and TY
        /// shares one math helper.
        /// </summary>
        internal static readonly IMath<TY> _yMath = GenericMathFactory.New<TY>();
        internal static readonly IMath<TX> _xMath = GenericMathFactory.New<TX>();
        /// <summary>
        /// The X-side members (Count, IsSorted, XRange, XMin, XMax, the untyped XValues and
        /// GetIndicesRange) all read this series, so every layer in a group reports the same X data
        /// and point count.
        /// </summary>
        private readonly IDataSeries _firstDataSeriesInGroup;
        private readonly IDataSeries<TX, TY> _underlyingDataSeries;
        /// <summary>
        /// These are the layers drawn beneath this one. Their Y values are summed to give this
        /// layer's floor, so the order within the list does not change the totals.
        /// </summary>
        private readonly List<IDataSeries<TX, TY>> _previousDataSeriesInSameGroup;

        public event EventHandler<DataSeriesChangedEventArgs> DataSeriesChanged;
        private readonly object _syncRoot = new object();

        protected StackedDataSeriesComponent(IDataSeries firstDataSeriesInGroup)
        {
            _firstDataSeriesInGroup = firstDataSeriesInGroup;
        }

        /// <summary>
        /// When there are no previous series, this layer is the bottom of the stack and also acts
        /// as the group's first series.
        /// </summary>
        public StackedDataSeriesComponent(List<IDataSeries<TX, TY>> previousDataSeriesInSameGroup, IDataSeries<TX, TY> underlyingDataSeries) : this(previousDataSeriesInSameGroup.FirstOrDefault() ?? underlyingDataSeries)
        {
            _previousDataSeriesInSameGroup = previousDataSeriesInSameGroup;
            _underlyingDataSeries = underlyingDataSeries;
        }

        #region IDataSeries interface

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        IDataSeries IStackedDataSeries.UnderlyingDataSeries
        {
            get { return UnderlyingDataSeries; }
        }

        IList<IDataSeries> IStackedDataSeries.PreviousDataSeriesInSameGroup
        {
            get { return PreviousDataSeriesInSameGroup; }
        }

        protected virtual IDataSeries UnderlyingDataSeries
        {
            get { return _underlyingDataSeries; }
        }

        protected virtual IList<IDataSeries> PreviousDataSeriesInSameGroup
        {
            // A new list is built on every read, so changing the returned list never alters the
            // group.
            get { return _previousDataSeriesInSameGroup.Select(x => (IDataSeries) x).ToList(); }
        }

        public Type XType
        {
            get { return _firstDataSeriesInGroup.XType; }
        }

        public Type YType
        {
            get { return _firstDataSeriesInGroup.YType; }
        }

        public DataSeriesType DataSeriesType
        {
            get { return DataSeriesType.StackedXy; }
        }

        public ISciChartSurface ParentSurface
        {
            get;
            set;
        }

        public string SeriesName
        {
            get { return UnderlyingDataSeries.SeriesName; }
            set { throw new NotImplementedException(); }
        }

        public bool HasValues
        {
            get { return UnderlyingDataSeries.HasValues; }
        }

        /// <summary>
        /// Every layer is indexed with this count in GetYMaxAt and ToHitTestInfo. Each previous
        /// series and the underlying series must therefore hold at least this many Y values.
        /// </summary>
        public int Count
        {
            get { return _firstDataSeriesInGroup.Count; }
        }

        public bool IsSorted
        {
            get { return _firstDataSeriesInGroup.IsSorted; }
        }

        public IComparable LatestYValue
        {
            get { return null; }
        }

        public virtual IList<TX> XValues
        {
            // The typed XValues come from this layer's own series, while the untyped interface
            // view comes from the first series in the group. The two agree only when the layers
            // share X values.
            get { return _underlyingDataSeries.XValues; }
        }

        System.Collections.IList IDataSeries.XValues
        {
            get { return _firstDataSeriesInGroup.XValues; }
        }

        public IRange XRange
        {
            get { return _firstDataSeriesInGroup.XRange; }
        }

        [Obsolete("YRange, YMin, YMinPositive, XMinPositive are all obsolete for performance reasons, Sorry!", true)]
        public IComparable YMin
        {
            get { throw new NotImplementedException(); }
        }

        [Obsolete("YRange, YMin, YMinPositive, XMinPositive are all obsolete for performance reasons, Sorry!", true)]
        public IComparable YMinPositive
        {
            get { throw new NotImplementedException(); }
        }

        [Obsolete("YRange, YMin, YMinPositive, XMinPositive are all obsolete for performance reasons, Sorry!", true)]
        public IComparable YMax
        {
            get { throw new NotImplementedException(); }
        }

        public IComparable XMin
        {
            get { return _firstDataSeriesInGroup.XMin; }
        }

        [Obsolete("YRange, YMin, YMinPositive, XMinPositive are all obsolete for performance reasons, Sorry!", true)]
        public IComparable XMinPositive
        {
            get { throw new NotImplementedException(); }
        }

        public IComparable XMax
        {
            get { return _firstDataSeriesInGroup.XMax; }
        }

        public bool IsFifo
        {
            get { throw new NotImplementedException(); }
        }

        public int? FifoCapacity
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public System.Collections.IList YValues
        {
            get { throw new NotImplementedException(); }
        }

        [Obsolete("IsAttached is obsolete because there is no DataSeriesSet now")]
        public bool IsAttached
        {
            get { throw new NotImplementedException(); }
        }

        [Obsolete("XRange, YRange, XMin, YMin are all obsolete for performance reasons, Sorry!", true)]
        public IRange YRange
        {
            get { throw new NotImplementedException(); }
        }

        public int FindIndex(IComparable x, SearchMode searchMode = SearchMode.Exact)
        {
            throw new NotImplementedException();
        }

        public IPointSeries ToPointSeries(System.Collections.IList column, ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool useXIndices)
        {
            throw new NotImplementedException();
        }

        public void InvalidateParentSurface(RangeMode rangeMode)
        {
            throw new NotImplementedException();
        }

        public bool IsSuspended { get { throw new NotImplementedException(); } }

        public IUpdateSuspender SuspendUpdates()
        {
            throw new NotImplementedException();
        }

        public void ResumeUpdates(IUpdateSuspender suspender)
        {
            throw new NotImplementedException();
        }

        public void DecrementSuspend()
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void RemoveRange(int startIndex, int count)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        #endregion

        public IPointSeries ToPointSeries(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool useXIndices)
        {
            // Every layer is resampled with the same mode, range and width so that point i in each
            // result refers to the same X. StackedPointSeries adds the layers together by index.
            List<IPointSeries> previousPointSeriesInSameGroup = PreviousDataSeriesInSameGroup
                .Select(x => x.ToPointSeries(resamplingMode, pointRange, viewportWidth, useXIndices))
                .ToList();

            IPointSeries underlyingPointSeries = UnderlyingDataSeries.ToPointSeries(resamplingMode, pointRange, viewportWidth, useXIndices);

            return new StackedPointSeries(underlyingPointSeries, previousPointSeriesInSameGroup);
        }

        /// <summary>
        /// Gets the start and end index of data in DataSeries which is within the specified X range
        /// </summary>
        /// <param name="visibleRange">The X range in Data-Coordinates</param>
        /// <returns>The start and end index of the data series within the range</returns>
        public IndexRange GetIndicesRange(IRange visibleRange)
        {
            // Just use the first, since this checks min/max etc
            return _firstDataSeriesInGroup.GetIndicesRange(visibleRange);
        }

        /// <summary>
        /// Gets the Y Range between the X Range defined in Data Coordinates
        /// </summary>
        /// <param name="xRange">The range in XAxis Units</param>
        /// <returns>The Y-Range of the data-series, between the X-Range specified</returns>
        public IRange GetWindowedYRange(IRange xRange)
        {
            return GetWindowedYRange(xRange, false);
        }

        /// <summary>
        /// Gets a YRange of the data-between the X range specified. If getPositiveRange = false, it will explicitly exclude 0 values.
        /// </summary>
        /// <param name="xRange">The range in XAxis Units</param>
        /// <param name="getPositiveRange">When false, explicitly don't return 0s from the GetWindowedYRange</param>
        /// <returns>The smallest and the largest non-zero values of type RangeGeneric</returns>
        public IRange GetWindowedYRange(IRange xRange, bool getPositiveRange)
        {
            if (xRange == null)
            {
                throw new ArgumentNullException("xRange");
            }

            // An IndexRange already holds indices, so it skips the X-value conversion and the
            // nearest-point search below.
            if (xRange is IndexRange)
            {
                return GetWindowedYRange((IndexRange)xRange, getPositiveRange);
            }
            
            lock (SyncRoot)
            {
                TX xMin, xMax;
                try
                {
                    // IMPORTANT: Do not remove the InvariantCulture cast, or it could cause data-type conversion errors where the
                    // current Culture is not US English, since that's what the exception would say.
                    xMin = (TX)Convert.ChangeType(xRange.Min, typeof(TX), CultureInfo.InvariantCulture);
                    xMax = (TX)Convert.ChangeType(xRange.Max, typeof(TX), CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Invalid Range Type. Please ensure you are using DateTimeAxis where the X-Data is DateTime, and NumericAxis where the X-Data is Double, Float, Int, Long", ex);
                }

                // An empty series returns the full span of TY rather than a zero-width range.
                if (XValues.Count == 0)
                {
                    return NewRange((IComparable)ComparableUtil.MinValue<TY>(), (IComparable)ComparableUtil.MaxValue<TY>());
                }
                
                // Nearest search snaps a range edge that falls between samples onto the closest
                // point. IsSorted tells the search whether it may assume ascending X.
                int i1 = ((System.Collections.IList)XValues).FindIndex(IsSorted, xMin, SearchMode.Nearest);
                int i2 = ((System.Collections.IList)XValues).FindIndex(IsSorted, xMax, SearchMode.Nearest);
                return GetWindowedYRange(new IndexRange(i1, i2), getPositiveRange);
            }
        }
        /// <summary>
        /// Gets a YRange of the data between the Index Range specified.
        /// </summary>
        /// <param name="xIndexRange">The range as an index of the Data Series</param>
        /// <returns>Returns a YRange of the SeriesSlice between the start index and finish index</returns>
        public IRange GetWindowedYRange(IndexRange xIndexRange)
        {
            return GetWindowedYRange(xIndexRange, false);
        }

        /// <summary>
        /// Retrieves the YMax values between the two indicies, with data slices of approximately length specified
        /// </summary>
        /// <remarks>
        /// We lock the DataSeries internally in this function, because it could get hit twice fast, or into
        /// a for loop. We don't want to lock the user in and out of a loop, so we lock around the whole call.
        /// Lock must be re-entrant but luckily the Monitor class is
        /// </remarks>		
        /// <param name="xIndexRange">The X-Range in Data-Index coordinates</param>
        /// <param name="getPositiveRange">When false, will return only Y-Values not equal to 0.</param>
        /// <returns>Returns a YRange of the SeriesSlice between the start index and finish index</returns>        
        public IRange GetWindowedYRange(IndexRange xIndexRange, bool getPositiveRange)
        {
            // Monitor is re-entrant, so the X-range overload can call in here while it already
            // holds this lock.
            lock (SyncRoot)
            {
                // Get the min-max y

                var yMax = _yMath.MinValue;
                // The starting values are the opposite extremes, so the first point replaces both.
                // If the clamped window holds no points, the range comes back inverted.
                var yMin = _yMath.MaxValue;

                // The window is clamped to the data, e.g. (-5, 120) over 100 points gives indices
                // 0 to 99.
                int startIndex = Math.Max(xIndexRange.Min, 0);
                int endIndex = Math.Min(xIndexRange.Max, Count - 1);

                for (int i = startIndex; i <= endIndex; i++)
                {
                    TY dataSeriesYMin = getPositiveRange ? GetYMaxAt(i, _yMath.MinValue) : GetYMinAt(i, yMin);
                    // With getPositiveRange set, a candidate at or below zero leaves the running
                    // minimum unchanged.
                    yMin = getPositiveRange ? GetPositiveMin(yMin, dataSeriesYMin) : dataSeriesYMin;
                    yMax = GetYMaxAt(i, yMax);
                }

                return NewRange(yMin, yMax);
            }
        }

        /// <summary>
        /// This returns min only when it is strictly above zero and otherwise keeps positiveMin,
        /// e.g. (5, -2) gives 5 and (5, 3) gives 3. DateTime and TimeSpan always keep positiveMin.
        /// </summary>
        protected T GetPositiveMin<T>(T positiveMin, T min) where T : IComparable
        {
            if (typeof(T) == typeof(DateTime)) return positiveMin;
            if (typeof(T) == typeof(TimeSpan)) return positiveMin;

            var zero = GenericMathFactory.New<T>().ZeroValue;

            return  min.CompareTo(zero) <= 0 ? positiveMin : min;
        }

        /// <summary>
        /// A stack always rests on zero, so the floor ignores existingYMin and the index.
        /// </summary>
        public TY GetYMinAt(int index, TY existingYMin)
        {
            return _yMath.ZeroValue;
        }

        /// <summary>
        /// The top of the stack at an index is the sum of all previous layers plus this one, e.g.
        /// layers of 2 and 3 under 4 give 9.
        /// </summary>
        public virtual TY GetYMaxAt(int index, TY existingYMax)
        {
            var bottom = _yMath.ZeroValue;
            foreach (var previousDataSeriesInSameGroup in _previousDataSeriesInSameGroup)
            {
                bottom = _yMath.Add(bottom, previousDataSeriesInSameGroup.YValues[index]);
            }

            TY yValue = _yMath.Add(bottom, _underlyingDataSeries.YValues[index]);
            // A NaN in any layer makes the sum NaN, so that index leaves the running maximum
            // unchanged.
            return _yMath.IsNaN(yValue) ? existingYMax : _yMath.Max(existingYMax, yValue); 
        }


        private DoubleRange NewRange(IComparable min, IComparable max)
        {
            // DateTime values become a range of ticks and skip the defined-value check below.
            if (typeof (TY) == typeof (DateTime))
            {
                // Special case here: X references DateTime, instanciate DateRange (subclass of NumericRange)
                return new DoubleRange(((DateTime) (object) min).Ticks, ((DateTime) (object) max).Ticks);
            }
            
            // Sanity check. Infinity min or max means, return a range of (double.MinValue, double.MaxValue)
            if (!min.IsDefined() || !max.IsDefined())
            {
                 return new DoubleRange(double.MinValue, double.MaxValue);
            }

            var dMin = min.ToDouble();
            var dMax = max.ToDouble();
            return new DoubleRange(dMin, dMax);
        }

        /// <summary>
        /// An index outside 0..Count-1 yields HitTestInfo.Empty.
        /// </summary>
        public HitTestInfo ToHitTestInfo(int index)
        {
            lock (SyncRoot)
            {
                var result = HitTestInfo.Empty;
                if (index >= 0 && index < Count)
                {
                    result = new HitTestInfo
                    {
                        DataSeriesType = DataSeriesType,
                        DataSeriesName = SeriesName,
                        DataSeriesIndex = index
                    };

                    // Values are read through IComparable and summed as double whatever TY is, so
                    // the untyped series lists can be used directly.
                    Func<IDataSeries, int, double> seriesValueSelector = (s, i) => ((IComparable)s.YValues[i]).ToDouble();
                    var underlyingSeriesValue = seriesValueSelector(UnderlyingDataSeries, index);
                    var previousSeriesValuesSum = PreviousDataSeriesInSameGroup.Sum(s => seriesValueSelector(s, index));
                    var yValue = previousSeriesValuesSum + underlyingSeriesValue;

                    result.XValue = (IComparable) XValues[index];
                    // YValue is the top of the stack and Y1Value is this layer alone, e.g. layers
                    // of 2 and 3 under 4 give YValue 9 and Y1Value 4.
                    result.YValue = (IComparable) yValue;
                    result.Y1Value = (IComparable) underlyingSeriesValue;
                }
                return result;
            }
        }
    }
}

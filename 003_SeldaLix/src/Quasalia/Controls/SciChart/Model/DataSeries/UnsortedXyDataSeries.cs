using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Quasalia.Controls.SciChart.Common.Extensions;

using Quasalia.Controls.SciChart.Numerics;
using Quasalia.Controls.SciChart.Numerics.GenericMath;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    /// <summary>
    /// A derivative of XyDataSeries which supports Unsorted data. Use this when your data is NOT X-positive. E.g. at X=1.2, Y=0 and then X=0.8, Y=1.2
    /// </summary>
    /// <typeparam name="TX">The type should support IComparable interface</typeparam>
    /// <typeparam name="TY"> </typeparam>
    /// <seealso cref="T:Quasalia.Controls.SciChart.Model.DataSeries.XyDataSeries`2"/>
    [ComVisible(false)]
    public class UnsortedXyDataSeries<TX, TY> : XyDataSeries<TX, TY>
        where TX : IComparable
        where TY : IComparable
    {
        public UnsortedXyDataSeries()
        {
            // Searches on this series must not assume ascending X, so FindIndex is told the data
            // is unsorted.
            IsSorted = false;
        }

        /// <summary>
        /// Gets a boolean indicating whether this <see cref="UnsortedXyDataSeries{TX,TY}"/> DataSeries has values. In this case, both X and Y columns must have > 0 values
        /// </summary>
        public override bool HasValues
        {
            // Both columns must be non-empty for the series to count as having values.
            get { return _xColumn.HasValues && _yColumn.HasValues; }
        }

        /// <summary>
        /// Gets an IRange of type NumericRange containing the X minimum and maximum 
        /// </summary>
        public override IRange XRange
        {
            get
            {
                TX xMin, xMax;
                // Unsorted X means the first and last points are not the extremes, so both columns
                // are scanned in full, e.g. X of 1.2, 0.8 and 3 gives 0.8 to 3.
                ArrayOperations.MinMax(_xColumn, out xMin, out xMax);
                return RangeFactory.NewRange(xMin, xMax);
            }
        }

        public override IPointSeries ToPointSeries(ResamplingMode resamplingMode, IndexRange pointRange, int viewportWidth, bool useXIndices)
        {
            // The lock is held for the whole resample so the columns cannot change while they are
            // being read.
            lock (base.SyncRoot)
            {
                var pointResampler = PointResamplerFactory.NewPointResampler<TX, TY>(resamplingMode, pointRange, viewportWidth, IsFifo, useXIndices);

                return pointResampler.Execute(_xColumn, _yColumn);
            }
        }

        /// <summary>
        /// A FIFO capacity selects fixed-capacity columns. Either way, the fields are replaced by
        /// new column objects.
        /// </summary>
        protected override void ClearColumns()
        {
            if (FifoCapacity.HasValue)
            {
                int capacity = FifoCapacity.Value;
                _xColumn = new FifoSeriesColumn<TX>(capacity);
                _yColumn = new FifoSeriesColumn<TY>(capacity);
            }
            else
            {
                _xColumn = new SeriesColumn<TX>();
                _yColumn = new SeriesColumn<TY>();
            }

            _xColumn.Clear();
            _yColumn.Clear();
        }

        /// <summary>
        /// Removes the item at the specified index
        /// </summary>
        /// <param name="index"></param>
        public override void RemoveAt(int index)
        {
            // X and Y are removed under one lock so that a locked reader never sees them at
            // different lengths.
            lock (SyncRoot)
            {
                XValues.RemoveAt(index);
                YValues.RemoveAt(index);
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Removes the range of items, from the startIndex to the startIndex + count
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        public override void RemoveRange(int startIndex, int count)
        {
            lock (SyncRoot)
            {
                _xColumn.RemoveRange(startIndex, count);
                _yColumn.RemoveRange(startIndex, count);

                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Clones this <see cref="T:Quasalia.Controls.SciChart.Model.DataSeries.DataSeries`2"/> 
        /// </summary>
        /// <returns>
        /// A copy of this DataSeries
        /// </returns>
        public override IDataSeries<TX, TY> Clone()
        {
            lock (base.SyncRoot)
            {
                var clone = new UnsortedXyDataSeries<TX, TY>();
                clone.FifoCapacity = FifoCapacity;
                clone.Append(XValues, YValues);
                return clone;
            }
        }

        /// <summary>
        /// Adds a data point (x,y) to the end of the series. The number of parameters in Y should match the NumberOfYColumns parameter in the constructor
        /// </summary>
        /// <param name="x">The x point of the data point</param>
        /// <param name="yValues">The y point of the data point</param>
        public override void Append(TX x, params TY[] yValues)
        {
            // This series has exactly one Y column, so any other count goes to
            // ThrowWhenAppendInvalid.
            if (yValues.Length != 1)
            {
                ThrowWhenAppendInvalid(1);
            }
            Append(x, yValues[0]);
        }

        /// <summary>
        /// Adds a collection of (x,y) data points to the end of the Series. 
        /// </summary>
        /// <param name="x">An x range</param>
        /// <param name="yValues">A range of Y value. The number of parameters in Y should match the NumberOfYColumns parameter in the constructor</param>
        public override void Append(IEnumerable<TX> x, params IEnumerable<TY>[] yValues)
        {
            // The same one-column rule applies to the range overload.
            if (yValues.Length != 1)
            {
                ThrowWhenAppendInvalid(1);
            }
            Append(x, yValues[0]);
        }

        /// <summary>
        /// Adds a data point (x,y) to the end of the series
        /// </summary>
        /// <param name="x">The x datapoint</param>
        /// <param name="y">The y datapoint</param>
        public override void Append(TX x, TY y)
        {
            // Both adds and the change event happen under SyncRoot, keeping X and Y paired for any
            // reader that also takes the lock.
            lock (SyncRoot)
            {
                _xColumn.Add(x);
                _yColumn.Add(y);
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Adds a collection of (x,y) data points to the end of the Series
        /// </summary>
        /// <param name="x">The list of x points</param>
        /// <param name="y">The list of y datapoitns</param>
        /// <exception cref="ArgumentException">Thrown if the number of X points does not equal the number of Y points</exception>
        public override void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (SyncRoot)
            {
                _xColumn.AddRange(x);
                _yColumn.AddRange(y);
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Finds the specified x value and updates it's y value
        /// </summary>
        ///  <param name="x">The x datapoint, used to search the list of x datapoints</param>
        /// <param name="y">The y datapoint, will be paired with the x datapoint in the search index</param>
        public override void Update(TX x, TY y)
        {
            lock (SyncRoot)
            {
                // The search is exact on unsorted X. An X that is not present is ignored and
                // raises no change event.
                int index = _xColumn.FindIndex(this.IsSorted, x, SearchMode.Exact);
                if (index == -1)
                {
                    return;
                }

                _yColumn[index] = y;
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Inserts a datapoint and Y datapoint at the specified index
        /// </summary>
        /// <param name="index">The index at which to insert the value in the X data column</param>
        /// <param name="x">The x datapoint for the retrace</param>
        /// <param name="y">The y datapoint for the retrace</param>
        public override void Insert(int index, TX x, TY y)
        {
            // Inserting at the same index in both columns keeps each Y paired with its X.
            lock (SyncRoot)
            {
                XValues.Insert(index, x);
                YValues.Insert(index, y);
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// Inserts a collection of x and y datapoints at the specified index
        /// </summary>
        /// <param name="startIndex">The index at which to insert the values in the X and Y data columns</param>
        /// <param name="x">The x datapoint for the retrace</param>
        /// <param name="y">The y datapoint for the retrace</param>
        public override void InsertRange(int startIndex, IEnumerable<TX> x, IEnumerable<TY> y)
        {
            // Each column inserts its sequence starting at startIndex.
            lock (SyncRoot)
            {
                _xColumn.InsertRange(startIndex, x);
                _yColumn.InsertRange(startIndex, y);
                OnDataSeriesChanged(DataSeriesUpdate.DataChanged);
            }
        }

        /// <summary>
        /// An undefined Y returns existingYMin unchanged, so a window of only undefined values
        /// keeps the caller's starting value.
        /// </summary>
        public override TY GetYMinAt(int index, TY existingYMin)
        {
            var y = YValues[index];

            // Edge Case: Exclude null values for falty unsorted data
            if (!y.IsDefined())
            {
                return existingYMin;
            }

            return _yMath.Min(existingYMin, y);
        }

        /// <summary>
        /// This follows the same rule as GetYMinAt: an undefined Y leaves existingYMax as it was.
        /// </summary>
        public override TY GetYMaxAt(int index, TY existingYMax)
        {
            var y = YValues[index];

            // Edge Case: Exclude null values for falty unsorted data
            if (!y.IsDefined())
            {
                return existingYMax;
            }

            return _yMath.Max(existingYMax, y);
        }
    }
}

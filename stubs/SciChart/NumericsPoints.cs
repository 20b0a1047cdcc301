// Stands in for the chart library's point types that the Quasalia resamplers build and return: IPoint, Point2D,
// IPointSeries, PointSeriesBase, PointSeries and the FIFO column FifoSeriesColumn<T>.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    public interface IPoint
    {
        double X { get; }
        double Y { get; }
    }

    public class Point2D : IPoint
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public interface IPointSeries
    {
        int Count { get; }
        IPoint this[int index] { get; }
        DoubleRange GetYRange();
    }

    public abstract class PointSeriesBase : IPointSeries
    {
        public abstract int Count { get; }
        public abstract IPoint this[int index] { get; }
        public abstract DoubleRange GetYRange();
    }

    /// <summary>
    /// The reduced points a resampler emits, in the order added.
    /// </summary>
    public class PointSeries : PointSeriesBase
    {
        private readonly List<IPoint> _points;

        public PointSeries(int capacity)
        {
            _points = new List<IPoint>(capacity);
        }

        public void Add(IPoint point)
        {
            _points.Add(point);
        }

        public override int Count
        {
            get { return _points.Count; }
        }

        public override IPoint this[int index]
        {
            get { return _points[index]; }
        }

        public override DoubleRange GetYRange()
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            foreach (var point in _points)
            {
                if (!double.IsNaN(point.Y))
                {
                    min = min < point.Y ? min : point.Y;
                    max = max > point.Y ? max : point.Y;
                }
            }
            return new DoubleRange(min, max);
        }
    }

    /// <summary>
    /// A column of fixed capacity: adding to a full column drops the oldest value.
    /// </summary>
    public class FifoSeriesColumn<T> : Collection<T>
    {
        private readonly int _fifoCapacity;

        public FifoSeriesColumn(int fifoCapacity)
        {
            _fifoCapacity = fifoCapacity;
        }

        protected override void InsertItem(int index, T item)
        {
            if (Count == _fifoCapacity)
            {
                RemoveAt(0);
                index--;
            }
            base.InsertItem(index, item);
        }

        /// <summary>
        /// The values from oldest to newest.
        /// </summary>
        public T[] ToArray()
        {
            var values = new T[Count];
            CopyTo(values, 0);
            return values;
        }
    }
}

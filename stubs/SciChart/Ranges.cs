// Stands in for the chart library's range and axis-delta types (IndexRange, IRange<T>, DoubleRange,
// DoubleAxisDelta) that the Quasalia numerics use and do not hold.
using System;

namespace Quasalia.Controls.SciChart
{
    public interface IRange<T> where T : IComparable
    {
        T Min { get; }
        T Max { get; }
    }

    /// <summary>
    /// Inclusive range of data indices: Min..Max holds Max - Min + 1 points.
    /// </summary>
    public class IndexRange : IRange<int>
    {
        public IndexRange(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; private set; }
        public int Max { get; private set; }
    }

    public class DoubleRange : IRange<double>
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; private set; }
        public double Max { get; private set; }
    }

    public class DoubleAxisDelta : IAxisDelta<double>
    {
        public DoubleAxisDelta(double minorDelta, double majorDelta)
        {
            MinorDelta = minorDelta;
            MajorDelta = majorDelta;
        }

        public double MajorDelta { get; set; }
        public double MinorDelta { get; set; }

        IComparable IAxisDelta.MajorDelta { get { return MajorDelta; } }
        IComparable IAxisDelta.MinorDelta { get { return MinorDelta; } }

        public object Clone()
        {
            return new DoubleAxisDelta(MinorDelta, MajorDelta);
        }
    }
}

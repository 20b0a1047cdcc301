// Stands in for the chart library's XY data series (IDataSeries, XyDataSeries<TX,TY>) and the Minimum/Maximum
// extensions of its generic math, as the SeldaLix charts call them. No WPF type in this file: the non-GUI code
// (StepwiseTesting, PerformanceIndicatorHistorySaver) loads it under Mono.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    public interface IDataSeries
    {
        string SeriesName { get; set; }
    }

    /// <summary>
    /// Points in the order appended. Every change and every SuspendUpdates block hold the series' lock,
    /// so a reader sees a block of changes (Clear then Append) whole or not at all.
    /// </summary>
    public class XyDataSeries<TX, TY> : IDataSeries
        where TX : IComparable
        where TY : IComparable
    {
        private readonly object _syncRoot = new object();
        private readonly List<TX> _xValues = new List<TX>();
        private readonly List<TY> _yValues = new List<TY>();

        public string SeriesName { get; set; }

        public int Count
        {
            get { lock (_syncRoot) return _xValues.Count; }
        }

        public IList<TX> XValues
        {
            get { lock (_syncRoot) return _xValues.ToArray(); }
        }

        public IList<TY> YValues
        {
            get { lock (_syncRoot) return _yValues.ToArray(); }
        }

        public void Append(TX x, TY y)
        {
            lock (_syncRoot)
            {
                _xValues.Add(x);
                _yValues.Add(y);
            }
        }

        /// <summary>
        /// Appends the values pairwise; a longer list's extra values are left out.
        /// </summary>
        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (_syncRoot)
            {
                using (var xs = x.GetEnumerator())
                using (var ys = y.GetEnumerator())
                {
                    while (xs.MoveNext() && ys.MoveNext())
                    {
                        _xValues.Add(xs.Current);
                        _yValues.Add(ys.Current);
                    }
                }
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                _xValues.Clear();
                _yValues.Clear();
            }
        }

        /// <summary>
        /// Holds the series' lock until disposed (on the same thread, as a using block does).
        /// </summary>
        public IDisposable SuspendUpdates()
        {
            Monitor.Enter(_syncRoot);
            return new UpdateSuspender(_syncRoot);
        }

        private class UpdateSuspender : IDisposable
        {
            private readonly object _syncRoot;

            public UpdateSuspender(object syncRoot)
            {
                _syncRoot = syncRoot;
            }

            public void Dispose()
            {
                Monitor.Exit(_syncRoot);
            }
        }
    }
}

namespace Quasalia.Controls.SciChart.Numerics.GenericMath
{
    public static class EnumerableMathExtensions
    {
        /// <summary>
        /// The smallest value, NaN left out; T.MaxValue when there is none.
        /// </summary>
        public static T Minimum<T>(this IEnumerable<T> values) where T : IComparable
        {
            var math = GenericMathFactory.New<T>();
            var result = math.MaxValue;
            foreach (var value in values)
            {
                if (!double.IsNaN(math.ToDouble(value)))
                {
                    result = math.Min(result, value);
                }
            }
            return result;
        }

        /// <summary>
        /// The largest value, NaN left out; T.MinValue when there is none.
        /// </summary>
        public static T Maximum<T>(this IEnumerable<T> values) where T : IComparable
        {
            var math = GenericMathFactory.New<T>();
            var result = math.MinValue;
            foreach (var value in values)
            {
                if (!double.IsNaN(math.ToDouble(value)))
                {
                    result = math.Max(result, value);
                }
            }
            return result;
        }
    }
}

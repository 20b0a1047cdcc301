// Stands in for the chart library's number helpers that the Quasalia numerics call: the extension methods
// (ToDouble, RoundOff, ToUncheckedList), IMath<T> with GenericMathFactory, and NumberUtil.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quasalia.Controls.SciChart.Common.Extensions
{
    public static class ComparableExtensions
    {
        /// <summary>
        /// Numbers convert as they are; DateTime and TimeSpan give their ticks.
        /// </summary>
        public static double ToDouble(this IComparable value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).Ticks;
            }
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).Ticks;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static double RoundOff(this double value, int decimals = 0, MidpointRounding mode = MidpointRounding.AwayFromZero)
        {
            return Math.Round(value, decimals, mode);
        }

        public static IList<T> ToUncheckedList<T>(this IList<T> list)
        {
            return list;
        }
    }
}

namespace Quasalia.Controls.SciChart.Numerics.GenericMath
{
    using Quasalia.Controls.SciChart.Common.Extensions;

    public interface IMath<T> where T : IComparable
    {
        T MinValue { get; }
        T MaxValue { get; }
        T Min(T a, T b);
        T Max(T a, T b);
        double ToDouble(T value);
        T Add(T a, T b);
        T Mult(T a, double factor);
    }

    public static class GenericMathFactory
    {
        public static IMath<T> New<T>() where T : IComparable
        {
            return new ComparableMath<T>();
        }

        /// <summary>
        /// One math for every numeric type: compares with CompareTo, computes in double and converts back.
        /// </summary>
        private class ComparableMath<T> : IMath<T> where T : IComparable
        {
            public T MinValue { get { return (T)typeof(T).GetField("MinValue").GetValue(null); } }
            public T MaxValue { get { return (T)typeof(T).GetField("MaxValue").GetValue(null); } }

            public T Min(T a, T b) { return a.CompareTo(b) <= 0 ? a : b; }
            public T Max(T a, T b) { return a.CompareTo(b) >= 0 ? a : b; }
            public double ToDouble(T value) { return ((IComparable)value).ToDouble(); }
            public T Add(T a, T b) { return FromDouble(ToDouble(a) + ToDouble(b)); }
            public T Mult(T a, double factor) { return FromDouble(ToDouble(a) * factor); }

            private static T FromDouble(double value)
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace Quasalia.Controls.SciChart.Utility
{
    public static class NumberUtil
    {
        /// <summary>
        /// True when value is a whole power of the base: 1000 of 10.
        /// </summary>
        public static bool IsPowerOf(double value, double logBase)
        {
            var exponent = Math.Log(value, logBase);
            return Math.Abs(exponent - Math.Round(exponent)) < 1e-10;
        }

        /// <summary>
        /// The smallest whole power of the base at or above value: 3 gives 10 for base 10.
        /// </summary>
        public static double RoundUpPower(double value, double logBase)
        {
            return Math.Pow(logBase, Math.Ceiling(Math.Log(value, logBase) - 1e-10));
        }
    }
}

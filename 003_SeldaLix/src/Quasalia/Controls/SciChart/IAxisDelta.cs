/*
 * Describes major and minor axis step sizes; the generic form redeclares them as a settable,
 * cloneable typed pair.
 */
using System;

namespace Quasalia.Controls.SciChart
{
    public interface IAxisDelta
    {
        IComparable MajorDelta { get; }
        IComparable MinorDelta { get; }
    }

    public interface IAxisDelta<T> : IAxisDelta, ICloneable
        where T : IComparable
    {
        new T MajorDelta { get; set; }
        new T MinorDelta { get; set; }
    }
}

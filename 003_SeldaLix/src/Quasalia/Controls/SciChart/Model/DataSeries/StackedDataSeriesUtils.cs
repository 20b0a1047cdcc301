/*
 * Wraps a data series as a stacked series by finding its runtime X and Y types, so that a typed
 * StackedDataSeriesComponent can be built over it and the series stacked beneath it. The public
 * method tests ten fixed X/Y type pairs and passes the first match to the generic helper; any
 * other series gets the non-generic StackedDataSeriesComponent with the unfiltered list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quasalia.Controls.SciChart.Model.DataSeries
{
    internal static class StackedDataSeriesUtils
    {
        /// <summary>
        /// The tests run in order and the first match wins: an IDataSeries&lt;int, float&gt; fails
        /// all five double-Y tests and is caught by the int/float test. X may be double, float,
        /// DateTime, int or string; Y only double or float.
        /// </summary>
        public static IDataSeries GetDataSeriesForCore(IDataSeries thisDataSeries, IEnumerable<IDataSeries> previousDataSeriesInSameGroup)
        {
            // NOTE: this overkill IS required because it enables us to use the pattern matching any conditionals
            if (thisDataSeries is IDataSeries<double, double>)
            {
                return GetDataSeriesForCore<double, double>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<float, double>)
            {
                return GetDataSeriesForCore<float, double>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<System.DateTime, double>)
            {
                return GetDataSeriesForCore<System.DateTime, double>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<int, double>)
            {
                return GetDataSeriesForCore<int, double>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<string, double>)
            {
                return GetDataSeriesForCore<string, double>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            
            if (thisDataSeries is IDataSeries<double, float>)
            {
                return GetDataSeriesForCore<double, float>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<float, float>)
            {
                return GetDataSeriesForCore<float, float>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<System.DateTime, float>)
            {
                return GetDataSeriesForCore<System.DateTime, float>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<int, float>)
            {
                return GetDataSeriesForCore<int, float>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            if (thisDataSeries is IDataSeries<string, float>)
            {
                return GetDataSeriesForCore<string, float>(thisDataSeries, previousDataSeriesInSameGroup);
            }
            
            // Catch-all for a basic IDataSeries : this enables us to use it with unknown XYTypes for RenderableSeriesBase.DataSeries
            return new StackedDataSeriesComponent(previousDataSeriesInSameGroup.ToList(), thisDataSeries); // object based implementation where we don't know XY types.
        }

        /// <summary>
        /// OfType keeps only previous series with the same X and Y types, so a series of any other
        /// type in the group is left out of the stack. The cast cannot fail because this is only
        /// called after the matching type test. If no previous series match, the component takes
        /// thisDataSeries as its first series in the group.
        /// </summary>
        private static IDataSeries GetDataSeriesForCore<TX, TY>(IDataSeries thisDataSeries, IEnumerable<IDataSeries> previousDataSeriesInSameGroup)
            where TX : System.IComparable
            where TY : System.IComparable
        {
            return new StackedDataSeriesComponent<TX, TY>(previousDataSeriesInSameGroup.OfType<IDataSeries<TX, TY>>().ToList(), (IDataSeries<TX, TY>)thisDataSeries);
        }
    }
}

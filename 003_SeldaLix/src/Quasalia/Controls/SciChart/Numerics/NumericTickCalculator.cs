/*
 * Provides a single shared linear tick calculator that uses the base class behaviour unchanged. It
 * is created on first use of Instance.
 */
namespace Quasalia.Controls.SciChart.Numerics
{
    internal class NumericTickCalculator : NumericTickCalculatorBase
    {
        private static NumericTickCalculatorBase _instance;

        internal static NumericTickCalculatorBase Instance
        {
            get { return _instance ?? (_instance = new NumericTickCalculator()); }
        }

        protected NumericTickCalculator() { }
    }
}

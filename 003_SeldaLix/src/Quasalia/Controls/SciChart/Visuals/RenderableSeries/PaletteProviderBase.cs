namespace Quasalia.Controls.SciChart.Visuals.RenderableSeries
{
    /// Provides an abstract <see cref="IPaletteProvider"/> than can be used to derive custom conditionally-coloring PaletteProviders for the Scichart
    public abstract class PaletteProviderBase : IPaletteProvider
    {
        /// Invoked when the Renderable series has a UniformPalette with ColorMapType Gradient or TwoColor
        /// The renderable series
        /// The x-value of the point currently being processed
        /// The y-value of the point currently being processed
        /// A new color, or the input 'baseColor'
        public virtual System.Windows.Media.Color? GetColor(IRenderableSeries series, double xValue, double yValue)
        {
            // Default returns no override, so derived providers override only the
            // points they want coloured differently.
            return null;
        }

        /// Invoked when the Renderable series has a UniformCandleStick palette, allows the user to
        /// conditionally override the color and stroke of a candlestick or Vertical column based
        /// on it's open, high, low, close (OHLC) values or underlying x-values. It will be applied
        /// to ALL columns in the candle.
        /// The renderable series
        /// The x-value of the point currently being processed
        /// The open value of the point
        /// The high value
        /// The low value
        /// The close value
        /// A new color, or the input 'baseColor'
        public virtual System.Windows.Media.Color? OverrideColor(IRenderableSeries series, double xValue, double openValue, double highValue, double lowValue, double closeValue)
        {
            // Same default as GetColor: every candle or column keeps its default colour unless a
            // derived class overrides this.
            return null;
        }
    }
}

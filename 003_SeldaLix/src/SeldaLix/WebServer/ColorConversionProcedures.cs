using System.Drawing;

namespace SeldaLix.WebServer
{
    /// <summary>
    /// CSS styles for the web pages, made from the colour scale of
    /// SeldaLix.VoipStatus.ColorConversionProcedures (0 best/green .. 1 worst/red).
    /// </summary>
    public static class ColorConversionProcedures
    {
        public static string ColorToCssStyle(Color color)
        {
            return "background:" + VoipStatus.ColorConversionProcedures.ColorToCssColor(color);
        }

        public static string ValueToCssStyle(double vFrom0to1_descendingQuality)
        {
            return ColorToCssStyle(VoipStatus.ColorConversionProcedures.ValueToColor(vFrom0to1_descendingQuality));
        }
    }
}

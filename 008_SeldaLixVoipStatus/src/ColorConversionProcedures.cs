/*
 * Maps VoIP quality measurements to display colors and CSS color strings. Each converter scales
 * its raw reading into a fraction where 0 is best and 1 is worst, then passes it to ValueToColor.
 * ValueToColor gives green for low fractions, yellow near 0.5 and red from about 1 upward. The
 * nullable converters, and zero retransmissions, give Color.Transparent instead. ColorToCssColor
 * then turns a color into a "#RRGGBB" string, or "none" for Transparent.
 */
using System.Drawing;


namespace SeldaLix.VoipStatus
{
    public static class ColorConversionProcedures
    {
        #region constants

        /// <summary>
        /// Each Red constant is the reading that maps to fraction 1 (fully red). For scales where a
        /// higher reading is better, the Green constant marks the reading that maps to fraction 0.
        /// </summary>
        public const double RedRfc3550InstantJitter = 50.0;
        public const double RedInstantJitter = 500.0;

        public const double RedLostPacketsPercentage = 1.5;

        public const double GreenUptime = 1.0;
        public const double RedUptime = 0.99;

        public const double GreenG107MOS = 4.1;
        public const double RedG107MOS = 3.0;

        public const double GreenConfidenceScore = 100;
        public const double RedConfidenceScore = 95;

        #endregion // constants

        public static Color MaxRfc3550JitterToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / RedRfc3550InstantJitter;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color MeanRfc3550JitterToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / 25.0; /// 25.0 => mean ms of rfc3550jitter equal to 25 is 'bad'
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color MaxDeltaToColor(double v)
        {
            // Readings up to 40 give a fraction of zero or less and stay fully green; 165 gives
            // (165-40)/250 = 0.5, yellow, and 290 gives 1, red.
            double vFrom0to1_descendingQuality_MaxDelta = (v - 40.0 /* 40.0 => drift spread of main/network timers is okay for us (before this spread correction) */) / 250.0 /* 250.00 => new 'red' value */;
            return ValueToColor(vFrom0to1_descendingQuality_MaxDelta);
        }

        public static Color InstantJitterToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / RedInstantJitter;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color MediaThreadsDelayToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / 150.0; // 150.0 => media thread sleep times will be above this value
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color LostPacketsPercentageToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / RedLostPacketsPercentage;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color G107MOSToColor(double? v)
        {
            if (v == null)
            {
                return Color.Transparent;
            } 
            // Inverted because a higher MOS is better: 4.1 or more gives 0 or less (green), 3.6
            // gives 0.5/1.1 ≈ 0.45, and 3.0 gives 1 (red).
            double vFrom0to1_descendingQuality = (GreenG107MOS - (double)v) / (GreenG107MOS - RedG107MOS);
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color ConfidenceScoreToColor(double? v)
        {
            if (v == null)
            {
                return Color.Transparent;
            }
            // Same inverted scale for confidence: 100 maps to 0, 97.5 to 0.5 and 95 to 1.
            double vFrom0to1_descendingQuality = (GreenConfidenceScore - (double)v) / (GreenConfidenceScore - RedConfidenceScore);
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color G107RToColor(double v)
        {
            // Higher R is better: R 75 maps to 0, R 40 to 0.5 and R 5 to 1.
            double x = (75.0 /* 80 is not too bad actually in real life*/ - v) / (75.0 - 5.0);
            return ValueToColor(x);
        }

        public static Color ResponseDelayMsToColor(double? v)
        {
            if (v == null)
            {
                return Color.Transparent;
            }
            double vFrom0to1_descendingQuality = (double)v / 5000.0;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color SignalingThreadDelayToToColor(float v)
        {
            // The float widens to a double? that always has a value, so this path never yields
            // Transparent; it uses the same 5000 ms scale as response delay.
            return ResponseDelayMsToColor(v);
        }

        public static Color AnswerDelayMsToColor(double v)
        {
            v /= 20000.0;
            // Capping at 0.5 keeps answer delays out of the red half: every delay of 10000 ms or
            // more gives the same yellow (255,255,128).
            if (v > 0.5)
            {
                v = 0.5;
            }
            return ValueToColor(v);
        }

        public static Color MiscThreadDelayToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / 5000.0;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        public static Color RttMsToColor(double v)
        {
            double vFrom0to1_descendingQuality = v / RedInstantJitter;
            return ValueToColor(vFrom0to1_descendingQuality);
        }

        /// <summary>
        /// Below 0.5 the red channel rises toward 255 while green stays 255 (green to yellow). From
        /// 0.5 on, the green channel falls from 255 to 0 while red stays 255 (yellow to red). Blue
        /// is always 128 and alpha 255.
        /// </summary>
        public static Color ValueToColor(double vFrom0to1_descendingQuality)
        {
            if (vFrom0to1_descendingQuality < (double)0.5)
            {
                // Factor 332 reaches 165 just under 0.5; e.g. 0.25 gives 83, shifted to 173, so
                // the color is (173,255,128).
                int x = (int)(vFrom0to1_descendingQuality * 166.0 * 2.0);
                if (x < 0)
                {
                    x = 0;
                }
                else if (x > 165)
                {
                    x = 165;
                }
                // The 90 offset skips dim reds: only zero or a negative fraction gives pure
                // (0,255,128), and any nonzero step starts at red 91.
                if (x != 0)
                {
                    x += 90;
                }
                return Color.FromArgb(255, (byte)x, 255, 128);
            }
            else
            {
                // E.g. 0.75 gives 128, so the color is (255,127,128); fractions from about 0.998
                // clamp to 255, giving (255,0,128).
                int x = (int)((vFrom0to1_descendingQuality - 0.5) * 256.0 * 2.0);
                if (x < 0)
                {
                    x = 0;
                }
                else if (x > 255)
                {
                    x = 255;
                }
                return Color.FromArgb(255, 255, (byte)(255 - x), 128);
            }
        }

        public static Color RetransmissionsCountToColor(ulong? retransmissionsCount)
        {
            if (retransmissionsCount == null)
            {
                return Color.Transparent;
            }
            // Zero retransmissions is shown as no color rather than green.
            if (retransmissionsCount == 0)
            {
                return Color.Transparent;
            }
            // Starts at yellow 0.5 and adds 0.01 per retransmission: 1 gives about (255,250,128),
            // and 50 or more reach full red.
            return ValueToColor(0.5f + (float)((ulong)retransmissionsCount) * 0.01f);
        }

        /// <summary>
        /// Uppercase hex digits, indexed by a nibble value from 0 to 15.
        /// </summary>
        private static char[] hexDigits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        public static string ColorToCssColor(Color color)
        {
            // Only the Transparent color from the null and zero cases becomes "none". For every
            // other color, alpha is dropped.
            if (color == Color.Transparent)
            {
                return "none";
            }
            byte[] bytes = new byte[3];
            bytes[0] = color.R;
            bytes[1] = color.G;
            bytes[2] = color.B;
            char[] chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                // Writes the high nibble, then the low nibble; e.g. (255,0,128) becomes "#FF0080".
                chars[i * 2] = hexDigits[b >> 4];
                chars[i * 2 + 1] = hexDigits[b & 0xF];
            }
            return "#" + new string(chars);
        }

    }
}

/*
 * Declares a contract whose members take an index range, an X column, a Y column, a viewport width
 * and an int option, and give back two double arrays through out parameters. There is one member
 * per element-type pair because a C# array of one value type cannot be passed where another is
 * expected. X comes in seven element types and Y in ten, and each of the seventy pairs has three
 * variants, which makes 210 members. Every variant returns double arrays, whatever the input
 * element types are. The System import brings DateTime and TimeSpan into scope for the last two X
 * groups.
 */
using System;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    /// <summary>
    /// None of the members has a default body, so a class implementing this interface has to supply
    /// all 210 of them. Adding one more declaration here stops every existing implementer from
    /// compiling until it adds that member too. Interface members are implicitly public, so every
    /// method an implementer writes to satisfy these declarations must be public as well. The
    /// members are grouped by X element type. Inside each group the Y types always follow the same
    /// order: Double, Single, Int32, Int16, Int64, UInt32, UInt16, UInt64, Byte, SByte.
    /// </summary>
    public interface INativeResampler
    {
        /// <summary>
        /// The parameters come in this order: two int bounds, the two columns, the int viewport
        /// width, three out results and a trailing int. The columns are arrays, so the method gets
        /// a reference to the caller's own array objects rather than separate copies. C# requires
        /// every out parameter to be assigned before a normal return. At the call site, the out
        /// variables count as definitely assigned only after the call returns without throwing.
        /// Nothing in the signature ties the two bounds to the array lengths.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Double(int pointRangeMin, int pointRangeMax, double[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        /// <summary>
        /// The parameter list is identical to the line above, so a call meant for one of these two
        /// methods still compiles if it names the other. At the call site, only the method name
        /// tells them apart. The same holds for every Even/Uneven pair below.
        /// </summary>
        int ResampleWithUnevenSpacing_Double_Double(int pointRangeMin, int pointRangeMax, double[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        /// <summary>
        /// This variant returns void and has neither reducedPointsCount nor useXIndices. The only
        /// results a caller receives are the two arrays, so any size information has to come from
        /// the arrays themselves. A call written for the two methods above cannot be redirected
        /// here by changing the name alone, because the last two arguments must be removed.
        /// </summary>
        void ResampleUnsortedData_Double_Double(int pointRangeMin, int pointRangeMax, double[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Only the Y element type differs from the group above. Widening float to double is exact,
        /// so 0.1f becomes the double 0.100000001490116..., which is the float's true stored value,
        /// not 0.1.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Single(int pointRangeMin, int pointRangeMax, double[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        /// <summary>
        /// useXIndices is declared as an int rather than a bool, so any integer can be passed in.
        /// The declaration sets no range of accepted values.
        /// </summary>
        int ResampleWithUnevenSpacing_Double_Single(int pointRangeMin, int pointRangeMax, double[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_Single(int pointRangeMin, int pointRangeMax, double[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// A double has a 53-bit significand, so every int Y value fits in it exactly. For example,
        /// int.MinValue, -2147483648, becomes -2147483648.0 with no rounding.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Int32(int pointRangeMin, int pointRangeMax, double[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_Int32(int pointRangeMin, int pointRangeMax, double[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_Int32(int pointRangeMin, int pointRangeMax, double[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short Y spans -32768 to 32767, well inside the range a double holds exactly, so
        /// converting it to double loses nothing.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Int16(int pointRangeMin, int pointRangeMax, double[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_Int16(int pointRangeMin, int pointRangeMax, double[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_Int16(int pointRangeMin, int pointRangeMax, double[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// This is the first pair in the group where converting Y to double can round. Above 2^53
        /// (9007199254740992), not every integer has its own double, so 9007199254740993 becomes
        /// 9007199254740992.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Int64(int pointRangeMin, int pointRangeMax, double[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        /// <summary>
        /// reducedPointsCount is a separate out value next to the arrays. The signature does not
        /// make it equal to either array's Length, so the count and the lengths should not be
        /// treated as interchangeable without checking the implementing class.
        /// </summary>
        int ResampleWithUnevenSpacing_Double_Int64(int pointRangeMin, int pointRangeMax, double[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_Int64(int pointRangeMin, int pointRangeMax, double[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// uint Y runs from 0 to 4294967295. Every one of those values is exact as a double, and
        /// none is negative.
        /// </summary>
        int ResampleWithEvenSpacing_Double_UInt32(int pointRangeMin, int pointRangeMax, double[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_UInt32(int pointRangeMin, int pointRangeMax, double[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_UInt32(int pointRangeMin, int pointRangeMax, double[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// ushort Y, 0 to 65535, converts to double exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Double_UInt16(int pointRangeMin, int pointRangeMax, double[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_UInt16(int pointRangeMin, int pointRangeMax, double[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_UInt16(int pointRangeMin, int pointRangeMax, double[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// ulong Y reaches 18446744073709551615, which rounds up to 18446744073709551616 (2^64) as
        /// a double. Like long, values above 2^53 lose their low bits when converted.
        /// </summary>
        int ResampleWithEvenSpacing_Double_UInt64(int pointRangeMin, int pointRangeMax, double[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_UInt64(int pointRangeMin, int pointRangeMax, double[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_UInt64(int pointRangeMin, int pointRangeMax, double[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// byte Y holds only 0 to 255, so every Y value this pair receives is non-negative and
        /// exact as a double.
        /// </summary>
        int ResampleWithEvenSpacing_Double_Byte(int pointRangeMin, int pointRangeMax, double[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_Byte(int pointRangeMin, int pointRangeMax, double[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_Byte(int pointRangeMin, int pointRangeMax, double[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// sbyte Y covers -128 to 127. Together with the byte pair above, these are the two
        /// narrowest Y types, and both appear in every X group.
        /// </summary>
        int ResampleWithEvenSpacing_Double_SByte(int pointRangeMin, int pointRangeMax, double[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Double_SByte(int pointRangeMin, int pointRangeMax, double[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Double_SByte(int pointRangeMin, int pointRangeMax, double[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// float X widens to double exactly, so the double element type of reducedPointsX can hold
        /// any float X value unchanged. Y already has the same element type as the output arrays.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Double(int pointRangeMin, int pointRangeMax, float[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Double(int pointRangeMin, int pointRangeMax, float[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Double(int pointRangeMin, int pointRangeMax, float[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Both columns are float. The largest finite float, about 3.4028235E38, lies far inside
        /// the range of double, so widening either column neither overflows nor rounds.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Single(int pointRangeMin, int pointRangeMax, float[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Single(int pointRangeMin, int pointRangeMax, float[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Single(int pointRangeMin, int pointRangeMax, float[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// The Y column keeps full int precision here. A float column could not do that: above 2^24
        /// (16777216) a float cannot hold every integer, while a double holds every int.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Int32(int pointRangeMin, int pointRangeMax, float[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Int32(int pointRangeMin, int pointRangeMax, float[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Int32(int pointRangeMin, int pointRangeMax, float[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// float X with short Y. Both element types convert to double exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Int16(int pointRangeMin, int pointRangeMax, float[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Int16(int pointRangeMin, int pointRangeMax, float[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Int16(int pointRangeMin, int pointRangeMax, float[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long Y can round when expressed as a double beyond 2^53, even though the float X beside
        /// it never rounds when widened.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Int64(int pointRangeMin, int pointRangeMax, float[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Int64(int pointRangeMin, int pointRangeMax, float[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Int64(int pointRangeMin, int pointRangeMax, float[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// uint Y tops out at 4294967295. That value is exact as a double, but as a float it would
        /// round to 4294967296.
        /// </summary>
        int ResampleWithEvenSpacing_Single_UInt32(int pointRangeMin, int pointRangeMax, float[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_UInt32(int pointRangeMin, int pointRangeMax, float[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_UInt32(int pointRangeMin, int pointRangeMax, float[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// float X with ushort Y. The largest possible Y, 65535, converts exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Single_UInt16(int pointRangeMin, int pointRangeMax, float[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_UInt16(int pointRangeMin, int pointRangeMax, float[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_UInt16(int pointRangeMin, int pointRangeMax, float[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// For ulong Y, rounding starts just above 2^53. For example, 2^53 + 1 already converts to
        /// the same double as 2^53.
        /// </summary>
        int ResampleWithEvenSpacing_Single_UInt64(int pointRangeMin, int pointRangeMax, float[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_UInt64(int pointRangeMin, int pointRangeMax, float[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_UInt64(int pointRangeMin, int pointRangeMax, float[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// The byte type fixes the Y range at 0..255. A caller that needs negative Y values has to
        /// choose another pair.
        /// </summary>
        int ResampleWithEvenSpacing_Single_Byte(int pointRangeMin, int pointRangeMax, float[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_Byte(int pointRangeMin, int pointRangeMax, float[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_Byte(int pointRangeMin, int pointRangeMax, float[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// sbyte Y under float X ends the float group. The next group repeats the same ten Y types,
        /// in the same order, with int X.
        /// </summary>
        int ResampleWithEvenSpacing_Single_SByte(int pointRangeMin, int pointRangeMax, float[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Single_SByte(int pointRangeMin, int pointRangeMax, float[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Single_SByte(int pointRangeMin, int pointRangeMax, float[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X values are integers by type, so two X entries that are not equal differ by at
        /// least 1. Converted to double, they stay exact across the whole int range.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Double(int pointRangeMin, int pointRangeMax, int[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Double(int pointRangeMin, int pointRangeMax, int[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Double(int pointRangeMin, int pointRangeMax, int[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with float Y. Both columns convert to double exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Single(int pointRangeMin, int pointRangeMax, int[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Single(int pointRangeMin, int pointRangeMax, int[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Single(int pointRangeMin, int pointRangeMax, int[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Both columns are int. int.MaxValue, 2147483647, and int.MinValue both convert to double
        /// without rounding, so converting either column to double never rounds.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Int32(int pointRangeMin, int pointRangeMax, int[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Int32(int pointRangeMin, int pointRangeMax, int[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Int32(int pointRangeMin, int pointRangeMax, int[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with short Y. Every short widens to int and to double without loss.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Int16(int pointRangeMin, int pointRangeMax, int[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Int16(int pointRangeMin, int pointRangeMax, int[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Int16(int pointRangeMin, int pointRangeMax, int[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with long Y. X is always exact as a double; Y is exact only up to magnitude 2^53.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Int64(int pointRangeMin, int pointRangeMax, int[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Int64(int pointRangeMin, int pointRangeMax, int[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Int64(int pointRangeMin, int pointRangeMax, int[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// uint Y beside int X: the two 32-bit types cover different ranges. X spans
        /// -2147483648..2147483647 and Y spans 0..4294967295, and both are exact in double.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_UInt32(int pointRangeMin, int pointRangeMax, int[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_UInt32(int pointRangeMin, int pointRangeMax, int[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_UInt32(int pointRangeMin, int pointRangeMax, int[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with ushort Y. Both convert exactly to double, and Y is never negative.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_UInt16(int pointRangeMin, int pointRangeMax, int[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_UInt16(int pointRangeMin, int pointRangeMax, int[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_UInt16(int pointRangeMin, int pointRangeMax, int[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with ulong Y. Only the Y column can go past 2^53 and round when expressed as a
        /// double.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_UInt64(int pointRangeMin, int pointRangeMax, int[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_UInt64(int pointRangeMin, int pointRangeMax, int[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_UInt64(int pointRangeMin, int pointRangeMax, int[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with byte Y. The type limits Y to 0..255.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_Byte(int pointRangeMin, int pointRangeMax, int[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_Byte(int pointRangeMin, int pointRangeMax, int[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_Byte(int pointRangeMin, int pointRangeMax, int[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// int X with sbyte Y ends the int group. A Y of -128 widens to -128.0 exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int32_SByte(int pointRangeMin, int pointRangeMax, int[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int32_SByte(int pointRangeMin, int pointRangeMax, int[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int32_SByte(int pointRangeMin, int pointRangeMax, int[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X limits the X column to -32768..32767, which is 65536 distinct values. A strictly
        /// increasing short column therefore holds at most 65536 entries.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Double(int pointRangeMin, int pointRangeMax, short[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Double(int pointRangeMin, int pointRangeMax, short[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Double(int pointRangeMin, int pointRangeMax, short[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with float Y. Both widen to double exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Single(int pointRangeMin, int pointRangeMax, short[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Single(int pointRangeMin, int pointRangeMax, short[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Single(int pointRangeMin, int pointRangeMax, short[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with int Y. Y's range is far wider than X's, and both are exact in double.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Int32(int pointRangeMin, int pointRangeMax, short[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Int32(int pointRangeMin, int pointRangeMax, short[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Int32(int pointRangeMin, int pointRangeMax, short[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Both columns are short. A column may repeat values, so the 65536-value limit caps how
        /// many distinct X values there are, not how long the column is.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Int16(int pointRangeMin, int pointRangeMax, short[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Int16(int pointRangeMin, int pointRangeMax, short[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Int16(int pointRangeMin, int pointRangeMax, short[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with long Y. Y values beyond ±2^53 round when expressed as doubles.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Int64(int pointRangeMin, int pointRangeMax, short[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Int64(int pointRangeMin, int pointRangeMax, short[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Int64(int pointRangeMin, int pointRangeMax, short[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with uint Y. Every Y up to 4294967295 converts exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_UInt32(int pointRangeMin, int pointRangeMax, short[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_UInt32(int pointRangeMin, int pointRangeMax, short[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_UInt32(int pointRangeMin, int pointRangeMax, short[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// These two types have the same 16-bit width, one signed and one unsigned: X spans
        /// -32768..32767 while Y spans 0..65535.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_UInt16(int pointRangeMin, int pointRangeMax, short[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_UInt16(int pointRangeMin, int pointRangeMax, short[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_UInt16(int pointRangeMin, int pointRangeMax, short[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with ulong Y. Only Y can round. Its top value, 2^64 - 1, has no double of its
        /// own and lands on 2^64.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_UInt64(int pointRangeMin, int pointRangeMax, short[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_UInt64(int pointRangeMin, int pointRangeMax, short[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_UInt64(int pointRangeMin, int pointRangeMax, short[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with byte Y. Both fit in double with room to spare.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_Byte(int pointRangeMin, int pointRangeMax, short[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_Byte(int pointRangeMin, int pointRangeMax, short[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_Byte(int pointRangeMin, int pointRangeMax, short[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// short X with sbyte Y, the narrowest signed pair in this group.
        /// </summary>
        int ResampleWithEvenSpacing_Int16_SByte(int pointRangeMin, int pointRangeMax, short[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int16_SByte(int pointRangeMin, int pointRangeMax, short[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int16_SByte(int pointRangeMin, int pointRangeMax, short[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long is the only integer X type that can round when expressed as a double. For example,
        /// 9007199254740992 and 9007199254740993 convert to the same double, so two distinct X
        /// inputs would be equal once converted.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Double(int pointRangeMin, int pointRangeMax, long[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Double(int pointRangeMin, int pointRangeMax, long[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Double(int pointRangeMin, int pointRangeMax, long[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with float Y. X can round above 2^53, while Y widens exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Single(int pointRangeMin, int pointRangeMax, long[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Single(int pointRangeMin, int pointRangeMax, long[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Single(int pointRangeMin, int pointRangeMax, long[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with int Y. Y is always exact, so rounding can happen only on the X side, above
        /// 2^53.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Int32(int pointRangeMin, int pointRangeMax, long[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Int32(int pointRangeMin, int pointRangeMax, long[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Int32(int pointRangeMin, int pointRangeMax, long[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with short Y. As in the pair above, only X can round.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Int16(int pointRangeMin, int pointRangeMax, long[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Int16(int pointRangeMin, int pointRangeMax, long[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Int16(int pointRangeMin, int pointRangeMax, long[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Both columns are long, so either one can round above 2^53 when expressed as a double.
        /// Below that magnitude every value is exact.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Int64(int pointRangeMin, int pointRangeMax, long[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Int64(int pointRangeMin, int pointRangeMax, long[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Int64(int pointRangeMin, int pointRangeMax, long[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with uint Y. The Y range, 0..4294967295, converts exactly.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_UInt32(int pointRangeMin, int pointRangeMax, long[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_UInt32(int pointRangeMin, int pointRangeMax, long[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_UInt32(int pointRangeMin, int pointRangeMax, long[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with ushort Y. Y converts exactly, and X is exact within ±2^53.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_UInt16(int pointRangeMin, int pointRangeMax, long[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_UInt16(int pointRangeMin, int pointRangeMax, long[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_UInt16(int pointRangeMin, int pointRangeMax, long[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Both columns can go past 2^53 here. ulong also reaches twice as far as long: up to 2^64
        /// - 1, against 2^63 - 1.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_UInt64(int pointRangeMin, int pointRangeMax, long[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_UInt64(int pointRangeMin, int pointRangeMax, long[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_UInt64(int pointRangeMin, int pointRangeMax, long[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with byte Y. Y stays in 0..255, exact as a double.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_Byte(int pointRangeMin, int pointRangeMax, long[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_Byte(int pointRangeMin, int pointRangeMax, long[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_Byte(int pointRangeMin, int pointRangeMax, long[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// long X with sbyte Y ends the integer X groups.
        /// </summary>
        int ResampleWithEvenSpacing_Int64_SByte(int pointRangeMin, int pointRangeMax, long[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_Int64_SByte(int pointRangeMin, int pointRangeMax, long[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_Int64_SByte(int pointRangeMin, int pointRangeMax, long[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime is a struct, not a numeric type, yet reducedPointsX is double[], so an
        /// implementation has to choose a numeric form for any X it returns. The signature does not
        /// say which. DateTime comparison uses Ticks and ignores Kind, so a Utc value and a Local
        /// value with the same Ticks compare as equal.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Double(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Double(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Double(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Suppose an implementation converts X through Ticks, a long counting 100-nanosecond
        /// units. Dates from roughly the last two centuries have Ticks between 2^59 and 2^60. In
        /// that range neighbouring doubles are 128 ticks, or 12.8 microseconds, apart.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Single(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Single(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Single(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime Ticks run from 0 for MinValue to 3155378975999999999 for MaxValue, so every
        /// DateTime has a non-negative tick count.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Int32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Int32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Int32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with short Y. Y converts to double exactly, whatever form X is given.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Int16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Int16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Int16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with long Y. A DateTime's Ticks and the Y values are both long-sized, and
        /// both pass 2^53 for large magnitudes.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Int64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Int64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Int64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with uint Y. Y, 0..4294967295, is exact as a double.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_UInt32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_UInt32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_UInt32(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with ushort Y. Y never exceeds 65535.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_UInt16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_UInt16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_UInt16(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with ulong Y. Y rounds once it passes 2^53, just as in the integer X groups.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_UInt64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_UInt64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_UInt64(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with byte Y. Y is limited to 0..255.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_Byte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_Byte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_Byte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// DateTime X with sbyte Y ends the DateTime group. The next group uses TimeSpan X, which
        /// is also a struct and also needs a numeric form for the double output.
        /// </summary>
        int ResampleWithEvenSpacing_DateTime_SByte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_DateTime_SByte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_DateTime_SByte(int pointRangeMin, int pointRangeMax, DateTime[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// Unlike DateTime, a TimeSpan can be negative. TimeSpan.MinValue and MaxValue have Ticks
        /// of -9223372036854775808 and 9223372036854775807, the full long range.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Double(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Double(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Double(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, double[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// If an implementation uses Ticks for TimeSpan X, magnitudes up to 2^53 ticks stay exact
        /// as doubles. At 864000000000 ticks per day, that is just under 10,425 days.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Single(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Single(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Single(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, float[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with int Y. Y is exact in double; TimeSpan.Zero has 0 ticks.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Int32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Int32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Int32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, int[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with short Y. Y converts exactly.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Int16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Int16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Int16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, short[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with long Y. Both columns are backed by 64-bit values and can pass 2^53.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Int64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Int64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Int64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, long[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with uint Y. Y converts exactly.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_UInt32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_UInt32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_UInt32(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, uint[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with ushort Y. Y converts exactly and is never negative.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_UInt16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_UInt16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_UInt16(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ushort[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with ulong Y. Y can round above 2^53.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_UInt64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_UInt64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_UInt64(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, ulong[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with byte Y. Y is limited to 0..255.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_Byte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_Byte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        void ResampleUnsortedData_TimeSpan_Byte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, byte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);

        /// <summary>
        /// TimeSpan X with sbyte Y is the last pair. Across the whole interface, X never has an
        /// unsigned, byte or sbyte element type.
        /// </summary>
        int ResampleWithEvenSpacing_TimeSpan_SByte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        int ResampleWithUnevenSpacing_TimeSpan_SByte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, int useXIndices);
        /// <summary>
        /// This is the final member. Each of the seventy pairs ends with its void variant, which
        /// returns no count.
        /// </summary>
        void ResampleUnsortedData_TimeSpan_SByte(int pointRangeMin, int pointRangeMax, TimeSpan[] xColumn, sbyte[] yColumn, int viewportWidth, out double[] reducedPointsX, out double[] reducedPointsY);
    }
}

/*
 * Adapts generic (TX, TY) column arrays to a family of type-specific members on INativeResampler,
 * one per pair of element types. Each of the three extension methods compares typeof(TX) and
 * typeof(TY) against a fixed table of seven X types (double, float, int, short, long, DateTime,
 * TimeSpan) and ten Y types (double, float, int, short, long, uint, ushort, ulong, byte, sbyte).
 * It reinterprets both arrays with as and forwards every other argument unchanged. Results come
 * back through out parameters typed double[] whatever the input types. A pair outside the table
 * reaches a final NotSupportedException, so callers must stay within those 70 combinations.
 */
using System;
using System.Security;

namespace Quasalia.Controls.SciChart.Numerics.PointResamplers
{
    /// <summary>
    /// Has no fields, so no call into it depends on an earlier one and the methods can be used in
    /// any order. Every member is a static extension method on INativeResampler, so callers write
    /// resampler.ResampleWithEvenSpacing(...). The compiler usually infers TX and TY from the array
    /// arguments.
    /// </summary>
    public static class NativeResamplerExtensions
    {

        /// <summary>
        /// Picks the INativeResampler member whose name ends in the concrete X and Y element types
        /// and returns that member's int result unchanged, together with its three out values.
        /// Callers can hold columns as TX[] and TY[] without naming the element type, while each
        /// interface member takes concretely typed arrays. Example: with TX = long and TY = ushort,
        /// the first 46 checks fail, the 47th matches, and the call goes to
        /// ResampleWithEvenSpacing_Int64_UInt16 with xColumn as long[] and yColumn as ushort[].
        /// </summary>
        public static int ResampleWithEvenSpacing<TX, TY>(this INativeResampler resampler, int pointRangeMin, int pointRangeMax, TX[] xColumn, TY[] yColumn, int viewportWidth,
            out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, bool useXIndices)
        {
            // Each test checks both type arguments at once, so every branch matches exactly one
            // (TX, TY) pair and no two branches overlap. Branch order only changes how many
            // comparisons run before a match, never which member is chosen. A pair's position is
            // 10 × group + Y slot + 1. The groups are double 0, float 1, int 2, short 3, long 4,
            // DateTime 5 and TimeSpan 6. The Y slots run from double 0 to sbyte 9. For value-type
            // arguments the runtime compiles a separate body per instantiation, where these typeof
            // comparisons can be folded to constants.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(double))
            {
                // TX is double here, so xColumn is already a double[] at run time, and the as cast
                // returns that same array object rather than null. It yields null only when the
                // caller passed null, and this wrapper forwards that null without checking. The
                // bool flag becomes the integer 1 or 0 because the typed member takes an int.
                // Example: useXIndices = false sends 0, true sends 1.
                return resampler.ResampleWithEvenSpacing_Double_Double(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Same double X column, now paired with a float Y column. Within every X group the Y
            // types are tried in one fixed order: double, float, int, short, long, uint, ushort,
            // ulong, byte, sbyte.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(float))
            {
                // pointRangeMin, pointRangeMax and viewportWidth pass through untouched. This
                // wrapper does not check that the range lies inside either array, that
                // pointRangeMin is not above pointRangeMax, or that viewportWidth is positive.
                // Callers must not rely on this layer to reject such values.
                return resampler.ResampleWithEvenSpacing_Double_Single(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Signed 32-bit Y values with a double X column. Member names use the .NET type names
            // rather than the C# keywords. When looking up a member, map int to Int32, short to
            // Int16, long to Int64, float to Single, uint to UInt32 and so on.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(int))
            {
                // The out arrays are double[] whatever TY is, so an int Y column comes back as
                // double values. The conversion from int to double happens in the called member,
                // not in this wrapper.
                return resampler.ResampleWithEvenSpacing_Double_Int32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Example trace: TX = double with TY = short skips the three earlier checks (double,
            // float and int Y) and matches on the fourth pair of the double group.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(short))
            {
                // The wrapper does not compare xColumn.Length with yColumn.Length. Two columns of
                // different lengths reach the typed member exactly as given.
                return resampler.ResampleWithEvenSpacing_Double_Int16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Signed 64-bit Y values. The returned reducedPointsY is double[], and a double holds
            // integers exactly only up to 2^53 in magnitude. Long values beyond that cannot all
            // keep their exact value in the output.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_Double_Int64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // The unsigned kinds uint, ushort, ulong and byte, followed by the signed sbyte, come
            // after double, float, int, short and long in every group. Here uint with double X is
            // pair 6.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(uint))
            {
                // The uint[] produced by as is the caller's own array, not a copy. Whatever the
                // typed member does with it acts on the caller's data.
                return resampler.ResampleWithEvenSpacing_Double_UInt32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // ushort Y with double X. The typeof test has already proven TY is ushort, so the as
            // cast to ushort[] cannot turn a non-null array into null.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_Double_UInt16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // ulong Y values reach up to 2^64 - 1. As with long, values above 2^53 cannot all be
            // represented exactly once they are returned as double.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ulong))
            {
                // All out parameters stay unassigned in this method until the typed member sets
                // them. The method adds no defaults of its own, so a caller sees exactly the
                // arrays and count that member produced.
                return resampler.ResampleWithEvenSpacing_Double_UInt64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // byte Y column. Every value from 0 to 255 fits exactly in the double output, as do
            // all values of ushort, short and sbyte.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(byte))
            {
                // Example: a double[] X of 1,000 points and a byte[] Y of 1,000 points, with range
                // 0 to 999, viewport width 500 and useXIndices = true, call
                // ResampleWithEvenSpacing_Double_Byte(0, 999, x, y, 500, ..., 1).
                return resampler.ResampleWithEvenSpacing_Double_Byte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Last check of the double group. If TX is double but TY is not listed (decimal or
            // DateTime, for example), every later test fails on its TX half and control ends at
            // the throw.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithEvenSpacing_Double_SByte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the float X group. Example: TX = float, TY = double fails the ten double-X
            // checks on typeof(TX), then matches here as pair 11.
            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(double))
            {
                // xColumn is passed as float[], but reducedPointsX is still double[]. The X values
                // handed back are of type double whatever the precision of the input.
                return resampler.ResampleWithEvenSpacing_Single_Double(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Both columns float. Each of the five numeric X groups has exactly one such branch
            // where X and Y share an element type; float with float is pair 12.
            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(float))
            {
                // Each branch returns the typed member's result directly. Control therefore never
                // continues to later checks once a pair has matched.
                return resampler.ResampleWithEvenSpacing_Single_Single(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(int))
            {
                // float X with int Y is pair 13. It needs two failed comparisons within its own
                // group after the ten failures of the double group.
                return resampler.ResampleWithEvenSpacing_Single_Int32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(short))
            {
                // short Y values range from -32,768 to 32,767 and convert to double exactly.
                return resampler.ResampleWithEvenSpacing_Single_Int16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_Single_Int64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithEvenSpacing_Single_UInt32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_Single_UInt16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ulong))
            {
                // float X with ulong Y. The output is double on both axes, so neither the float
                // nor the ulong type reaches the caller of this method.
                return resampler.ResampleWithEvenSpacing_Single_UInt64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithEvenSpacing_Single_Byte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(sbyte))
            {
                // Last entry of the float group (pair 20). A float X with an unlisted Y passes
                // this point and falls through to the throw.
                return resampler.ResampleWithEvenSpacing_Single_SByte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the int X group. No X branch takes uint, ushort, ulong, byte or sbyte.
            // Those X types fail every check and end at the throw even though they are accepted as
            // Y types.
            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(double))
            {
                // Example: TX = int, TY = double, pointRangeMin = 0, pointRangeMax = 999,
                // viewportWidth = 200 and useXIndices = true. The wrapper forwards exactly those
                // numbers, with 1 in place of true, to ResampleWithEvenSpacing_Int32_Double and
                // returns whatever int that member returns.
                return resampler.ResampleWithEvenSpacing_Int32_Double(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithEvenSpacing_Int32_Single(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(int))
            {
                // int X with int Y is pair 23, the diagonal branch of the int group.
                return resampler.ResampleWithEvenSpacing_Int32_Int32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(short))
            {
                // The int[] X column is forwarded as int[]. The wrapper never widens it to another
                // element type, so each element type reaches a member written for it.
                return resampler.ResampleWithEvenSpacing_Int32_Int16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_Int32_Int64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithEvenSpacing_Int32_UInt32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_Int32_UInt16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ulong))
            {
                // int X with ulong Y. Neither array is converted here; both keep their element
                // types until the typed member reads them.
                return resampler.ResampleWithEvenSpacing_Int32_UInt64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithEvenSpacing_Int32_Byte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithEvenSpacing_Int32_SByte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the short X group. short X arrays go to the Int16 members as short[], with
            // no widening to int in this wrapper.
            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(double))
            {
                return resampler.ResampleWithEvenSpacing_Int16_Double(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithEvenSpacing_Int16_Single(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithEvenSpacing_Int16_Int32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(short))
            {
                // short X with short Y is pair 34. Sixteen-bit values on both axes still come back
                // as double[] outputs.
                return resampler.ResampleWithEvenSpacing_Int16_Int16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_Int16_Int64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithEvenSpacing_Int16_UInt32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_Int16_UInt16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithEvenSpacing_Int16_UInt64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithEvenSpacing_Int16_Byte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(sbyte))
            {
                // Last short-group entry, pair 40. A short X column that reaches here has been
                // compared against forty pairs.
                return resampler.ResampleWithEvenSpacing_Int16_SByte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the long X group, the last numeric X type. A long X column fails forty
            // comparison pairs before its first candidate is tested.
            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(double))
            {
                return resampler.ResampleWithEvenSpacing_Int64_Double(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(float))
            {
                // long X values share the 2^53 limit on exact representation once they come back
                // in the double[] reducedPointsX.
                return resampler.ResampleWithEvenSpacing_Int64_Single(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithEvenSpacing_Int64_Int32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithEvenSpacing_Int64_Int16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(long))
            {
                // long X with long Y is pair 45, the diagonal of the last numeric group.
                return resampler.ResampleWithEvenSpacing_Int64_Int64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithEvenSpacing_Int64_UInt32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_Int64_UInt16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithEvenSpacing_Int64_UInt64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(byte))
            {
                // long X with byte Y. Mixing a wide X type with a narrow Y type is allowed,
                // because every combination in the grid has its own member.
                return resampler.ResampleWithEvenSpacing_Int64_Byte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithEvenSpacing_Int64_SByte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the DateTime X group. DateTime is a struct, so DateTime[] is passed as-is,
            // yet the X output is double[]. The typed member therefore has to turn each DateTime
            // into a double coordinate.
            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(double))
            {
                // Example: TX = DateTime, TY = double is pair 51, reached after 50 failures across
                // the five numeric X groups.
                return resampler.ResampleWithEvenSpacing_DateTime_Double(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // DateTime X with float Y. The DateTime group offers the same ten Y types as the
            // numeric groups. DateTime and TimeSpan are accepted only on the X side.
            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_Single(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(int))
            {
                // DateTime X with int Y. The useXIndices flag is forwarded here as well, as 1 or
                // 0, regardless of the X type.
                return resampler.ResampleWithEvenSpacing_DateTime_Int32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_Int16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_Int64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(uint))
            {
                // DateTime X with uint Y is pair 56.
                return resampler.ResampleWithEvenSpacing_DateTime_UInt32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_UInt16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_UInt64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(byte))
            {
                // DateTime X with byte Y. Like every other branch, it forwards the caller's range
                // and width with no adjustment for time-based X values.
                return resampler.ResampleWithEvenSpacing_DateTime_Byte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithEvenSpacing_DateTime_SByte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the TimeSpan X group, the last of the seven. An unlisted X type, or
            // TimeSpan with an unlisted Y, makes all 70 pairs fail before the throw.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(double))
            {
                // TimeSpan[] is passed unchanged to the typed member and, as with DateTime, comes
                // back as double X coordinates.
                return resampler.ResampleWithEvenSpacing_TimeSpan_Double(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(float))
            {
                // TimeSpan X with float Y is pair 62.
                return resampler.ResampleWithEvenSpacing_TimeSpan_Single(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_Int32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_Int16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_Int64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(uint))
            {
                // TimeSpan X with uint Y is pair 66, four pairs before the end of the table.
                return resampler.ResampleWithEvenSpacing_TimeSpan_UInt32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_UInt16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_UInt64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_Byte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Final table entry, pair 70: TimeSpan X with sbyte Y.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithEvenSpacing_TimeSpan_SByte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Reached only when no (TX, TY) pair matched. The exception has no message, so the
            // rejected types must be worked out from the call site. No out value is assigned
            // before the throw; C# allows this because a throw ends the method without a normal
            // return.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same parameters, the same seven-by-ten table of (TX, TY) pairs in the same order, the
        /// same as casts and the same 1 or 0 flag as the even-spacing method. It differs only in
        /// calling the ResampleWithUnevenSpacing_ member family and returning that family's int
        /// result. Any change to the supported types in one of the two methods has to be repeated
        /// in the other to keep their tables equal.
        /// </summary>
        public static int ResampleWithUnevenSpacing<TX, TY>(this INativeResampler resampler, int pointRangeMin, int pointRangeMax, TX[] xColumn, TY[] yColumn, int viewportWidth,
            out double[] reducedPointsX, out double[] reducedPointsY, out int reducedPointsCount, bool useXIndices)
        {
            // Both type arguments double. The int result and all three out values come straight
            // from the typed member, so reducedPointsCount is whatever that member wrote.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(double))
            {
                // The as casts are reference conversions on the array object. The typed member
                // receives the caller's own arrays rather than copies, and any change it makes to
                // them is visible to the caller.
                return resampler.ResampleWithUnevenSpacing_Double_Double(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // double X, float Y. As in the even-spacing table, each branch returns directly, which
            // stops control from reaching later checks after a match.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_Double_Single(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(int))
            {
                // double X with int Y, pair 3 of this table, goes to
                // ResampleWithUnevenSpacing_Double_Int32 with the flag still converted to 1 or 0.
                return resampler.ResampleWithUnevenSpacing_Double_Int32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_Double_Int16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_Double_Int64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(uint))
            {
                // double X with uint Y. The output Y array is double[] as in every branch, so
                // unsigned input values come back as doubles.
                return resampler.ResampleWithUnevenSpacing_Double_UInt32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_Double_UInt16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_Double_UInt64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_Double_Byte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_Double_SByte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the float X group in this table. A float X with any of the ten listed Y
            // types selects the matching ResampleWithUnevenSpacing_Single_ member.
            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(double))
            {
                return resampler.ResampleWithUnevenSpacing_Single_Double(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(float))
            {
                // float X with float Y is pair 12 here as well, because the two tables keep the
                // same order.
                return resampler.ResampleWithUnevenSpacing_Single_Single(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithUnevenSpacing_Single_Int32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_Single_Int16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_Single_Int64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_Single_UInt32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_Single_UInt16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_Single_UInt64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_Single_Byte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_Single_SByte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the int X group of this table. int X columns are passed as int[], exactly
            // as in the even-spacing table.
            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(double))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_Double(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_Single(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(int))
            {
                // int X with int Y. The pointRangeMin and pointRangeMax values go through without
                // clamping to the array lengths.
                return resampler.ResampleWithUnevenSpacing_Int32_Int32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_Int16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_Int64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_UInt32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_UInt16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_UInt64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Example: a caller holding int[] X and byte[] Y with useXIndices = false reaches
            // ResampleWithUnevenSpacing_Int32_Byte as pair 29, with 0 as the last argument.
            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_Byte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_Int32_SByte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the short X group. short X with short Y, four branches below, is this
            // group's diagonal pair.
            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(double))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_Double(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_Single(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_Int32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(short))
            {
                // short X with short Y is pair 34. A null short[] in either position is forwarded
                // as null, because this wrapper does not test for it.
                return resampler.ResampleWithUnevenSpacing_Int16_Int16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_Int64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_UInt32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_UInt16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_UInt64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_Byte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_Int16_SByte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the long X group. long X columns are forwarded as long[] to the Int64
            // members.
            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(double))
            {
                // The typed member's int result is returned unchanged. This wrapper neither
                // validates nor adjusts it, so its meaning is whatever
                // ResampleWithUnevenSpacing_Int64_Double defines.
                return resampler.ResampleWithUnevenSpacing_Int64_Double(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_Single(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_Int32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_Int16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(long))
            {
                // long X with long Y is pair 45.
                return resampler.ResampleWithUnevenSpacing_Int64_Int64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_UInt32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_UInt16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_UInt64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_Byte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_Int64_SByte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the DateTime X group in this table, matching the same ten Y types as every
            // other group.
            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(double))
            {
                // DateTime X values still arrive in reducedPointsX as double, because every out
                // array here is typed double[] regardless of TX.
                return resampler.ResampleWithUnevenSpacing_DateTime_Double(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_Single(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(int))
            {
                // DateTime X with int Y. The viewport width passes through exactly as for numeric
                // X types.
                return resampler.ResampleWithUnevenSpacing_DateTime_Int32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_Int16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_Int64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_UInt32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_UInt16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ulong))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_UInt64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_Byte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_DateTime_SByte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Start of the TimeSpan X group, the last one before the throw.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(double))
            {
                // TimeSpan X with double Y is pair 61 of this table.
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Double(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(float))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Single(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(int))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Int32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(short))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Int16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(long))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Int64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(uint))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_UInt32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ushort))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_UInt16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ulong))
            {
                // TimeSpan X with ulong Y. Wide Y values are forwarded as ulong[] and only become
                // doubles in the output.
                return resampler.ResampleWithUnevenSpacing_TimeSpan_UInt64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(byte))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_Byte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // Last entry of the uneven table: TimeSpan X with sbyte Y.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(sbyte))
            {
                return resampler.ResampleWithUnevenSpacing_TimeSpan_SByte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY, out reducedPointsCount, useXIndices ? 1 : 0);
            }

            // The same message-less exception as in the even-spacing method. It is reached for any
            // pair outside the 70 listed, for example TX = decimal or TY = DateTime.
            throw new NotSupportedException();
        }


        /// <summary>
        /// Dispatches over the same 70 (TX, TY) pairs to the ResampleUnsortedData_ member family,
        /// with a narrower contract. There is no useXIndices argument, no reducedPointsCount out
        /// value and no return value. This method reports no separate count of reduced points, so a
        /// caller has only the two double[] outputs to go by.
        /// </summary>
        public static void ResampleUnsortedData<TX, TY>(this INativeResampler resampler, int pointRangeMin, int pointRangeMax, TX[] xColumn, TY[] yColumn, int viewportWidth,
            out double[] reducedPointsX, out double[] reducedPointsY)
        {
            // Both columns double. The checks have the same order and coverage as in the two
            // methods above.
            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(double))
            {
                // Only seven arguments are forwarded here: the two range bounds, both columns, the
                // viewport width and the two out arrays.
                resampler.ResampleUnsortedData_Double_Double(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                // This return is required. The call above is void, so without it control would
                // fall through every later check, all of which fail for this pair, and finish at
                // the throw. A successful resample would then surface as a NotSupportedException.
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_Double_Single(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                // Every branch in this method ends with the same return for the same reason.
                // Removing any one of them makes that pair throw after its call completes.
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(int))
            {
                resampler.ResampleUnsortedData_Double_Int32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_Double_Int16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_Double_Int64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_Double_UInt32(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_Double_UInt16(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_Double_UInt64(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_Double_Byte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(double) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_Double_SByte(pointRangeMin, pointRangeMax, xColumn as double[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the float X group for unsorted data. float X columns are forwarded as
            // float[].
            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(double))
            {
                resampler.ResampleUnsortedData_Single_Double(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_Single_Single(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(int))
            {
                // float X with int Y is pair 13. The caller's arrays go to
                // ResampleUnsortedData_Single_Int32 without copying.
                resampler.ResampleUnsortedData_Single_Int32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_Single_Int16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_Single_Int64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_Single_UInt32(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_Single_UInt16(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_Single_UInt64(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_Single_Byte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(float) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_Single_SByte(pointRangeMin, pointRangeMax, xColumn as float[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the int X group. As in the other tables, no unsigned or sbyte X type
            // appears anywhere in this method.
            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(double))
            {
                resampler.ResampleUnsortedData_Int32_Double(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_Int32_Single(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(int))
            {
                // int X with int Y, the diagonal of the int group, is pair 23.
                resampler.ResampleUnsortedData_Int32_Int32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_Int32_Int16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_Int32_Int64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_Int32_UInt32(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_Int32_UInt16(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_Int32_UInt64(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_Int32_Byte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(int) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_Int32_SByte(pointRangeMin, pointRangeMax, xColumn as int[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the short X group, forwarded to the Int16 members of the unsorted family.
            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(double))
            {
                resampler.ResampleUnsortedData_Int16_Double(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_Int16_Single(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(int))
            {
                resampler.ResampleUnsortedData_Int16_Int32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(short))
            {
                // short X with short Y is pair 34. The viewport width goes through as given, with
                // no check that it is positive.
                resampler.ResampleUnsortedData_Int16_Int16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_Int16_Int64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_Int16_UInt32(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_Int16_UInt16(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_Int16_UInt64(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_Int16_Byte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(short) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_Int16_SByte(pointRangeMin, pointRangeMax, xColumn as short[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the long X group. long X values come back as double in reducedPointsX, with
            // the same 2^53 limit on exactness.
            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(double))
            {
                resampler.ResampleUnsortedData_Int64_Double(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_Int64_Single(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(int))
            {
                resampler.ResampleUnsortedData_Int64_Int32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_Int64_Int16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(long))
            {
                // long X with long Y, pair 45. Its return, like every other one in this method,
                // keeps control from reaching the throw.
                resampler.ResampleUnsortedData_Int64_Int64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_Int64_UInt32(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_Int64_UInt16(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_Int64_UInt64(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_Int64_Byte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(long) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_Int64_SByte(pointRangeMin, pointRangeMax, xColumn as long[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the DateTime X group for unsorted data. The DateTime[] column is passed
            // unchanged, and X comes back as double[].
            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(double))
            {
                // Example: TX = DateTime, TY = double is pair 51. It calls
                // ResampleUnsortedData_DateTime_Double and returns right after.
                resampler.ResampleUnsortedData_DateTime_Double(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_DateTime_Single(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(int))
            {
                resampler.ResampleUnsortedData_DateTime_Int32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_DateTime_Int16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_DateTime_Int64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(uint))
            {
                // DateTime X with uint Y is pair 56, the same position it holds in the two earlier
                // tables.
                resampler.ResampleUnsortedData_DateTime_UInt32(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_DateTime_UInt16(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_DateTime_UInt64(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_DateTime_Byte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(DateTime) && typeof(TY) == typeof(sbyte))
            {
                resampler.ResampleUnsortedData_DateTime_SByte(pointRangeMin, pointRangeMax, xColumn as DateTime[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Start of the TimeSpan X group, the last of the seven in this method.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(double))
            {
                // TimeSpan[] and double[] are handed over as they are, and the two out arrays come
                // back typed double[].
                resampler.ResampleUnsortedData_TimeSpan_Double(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as double[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(float))
            {
                resampler.ResampleUnsortedData_TimeSpan_Single(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as float[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(int))
            {
                // TimeSpan X with int Y is pair 63. The range bounds are forwarded with no check
                // against either array's length.
                resampler.ResampleUnsortedData_TimeSpan_Int32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as int[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(short))
            {
                resampler.ResampleUnsortedData_TimeSpan_Int16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as short[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(long))
            {
                resampler.ResampleUnsortedData_TimeSpan_Int64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as long[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(uint))
            {
                resampler.ResampleUnsortedData_TimeSpan_UInt32(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as uint[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ushort))
            {
                resampler.ResampleUnsortedData_TimeSpan_UInt16(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ushort[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(ulong))
            {
                resampler.ResampleUnsortedData_TimeSpan_UInt64(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as ulong[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(byte))
            {
                resampler.ResampleUnsortedData_TimeSpan_Byte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as byte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                return;
            }

            // Last entry of the unsorted table: TimeSpan X with sbyte Y, pair 70.
            if (typeof(TX) == typeof(TimeSpan) && typeof(TY) == typeof(sbyte))
            {
                // Same call shape as every other unsorted branch, with no flag argument and no
                // result to return.
                resampler.ResampleUnsortedData_TimeSpan_SByte(pointRangeMin, pointRangeMax, xColumn as TimeSpan[], yColumn as sbyte[], viewportWidth, out reducedPointsX, out reducedPointsY);
                // Without this return, the final pair would reach the throw directly below right
                // after a completed call.
                return;
            }

            // Reached when TX or TY lies outside the table. It is also reached after a successful
            // call if any branch's return is missing, since void calls give no value that would
            // end the method.
            throw new NotSupportedException();
        }
    }
}

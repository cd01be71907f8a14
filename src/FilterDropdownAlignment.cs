/*
 * Checks a measured dropdown right edge against a target and returns a verdict with the shift to
 * apply. It rejects non-finite, zero-size or implausible measurements, so a caller acting on Shift
 * never moves the dropdown by a bad value.
 */
namespace ModConfigEnhance;

/// <summary>
/// 筛选下拉右缘对齐的计算：测量值无效、页面未布局或位移过大时拒绝，误差在容差内视为已对齐。
/// </summary>
internal static class FilterDropdownAlignment
{
    internal const float Tolerance = 0.5f;

    /// <summary>
    /// shift 是将右缘挪到目标所需的位移。
    /// </summary>
    internal static Result Compute(float measuredRight, float measuredWidth, float target, float pageWidth)
    {
        if (!Finite(measuredRight) || !Finite(measuredWidth) || !Finite(target) || !Finite(pageWidth))
            return new Result(Verdict.Rejected, 0f, "nan");
        if (measuredWidth < 1f)
            return new Result(Verdict.Rejected, 0f, "zero-width");
        if (pageWidth < 1f)
            return new Result(Verdict.Rejected, 0f, "page-not-laid-out");
        if (measuredRight < -pageWidth || measuredRight > pageWidth * 2f)
            return new Result(Verdict.Rejected, 0f, "out-of-page");

        // Example: right 400, target 410 and page 800 give a shift of 10, which is under the 400
        // cap and above Tolerance, so the verdict is Shift 10. The reason is wider-than-sidebar
        // only when the width exceeds the target.
        var shift = target - measuredRight;
        if (System.Math.Abs(shift) > pageWidth * 0.5f)
            return new Result(Verdict.Rejected, 0f, "shift-too-large");
        if (System.Math.Abs(shift) < Tolerance)
            return new Result(Verdict.Aligned, 0f, "aligned");
        return new Result(Verdict.Shift, shift, measuredWidth > target ? "wider-than-sidebar" : "shift");
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal enum Verdict { Aligned, Shift, Rejected }

    internal readonly struct Result
    {
        internal Result(Verdict verdict, float shift, string reason)
        {
            Kind = verdict;
            Shift = shift;
            Reason = reason;
        }

        internal Verdict Kind { get; }
        internal float Shift { get; }
        internal string Reason { get; }
    }
}

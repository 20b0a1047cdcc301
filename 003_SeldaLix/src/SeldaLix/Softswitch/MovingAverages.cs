namespace SeldaLix.Softswitch
{
    /// <summary>
    /// Per-engine and per-job holder of moving averages; the callers only create and replace it.
    /// </summary>
    public class MovingAverages
    {
    }
}

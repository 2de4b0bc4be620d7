/*
 * Holds one item's transfer progress and derives an estimated time remaining from its size,
 * transferred amount and speed.
 */
namespace Application.WatchFolders.Queries;

public class TransferStatsDto
{
    public required long ItemId { get; init; }
    public required long Size { get; init; }
    public required long Speed { get; init; }
    public required long TransferredSize { get; init; }

    public float SecondsRemaining
    {
        get
        {
            // A zero or negative speed returns float.MaxValue instead of dividing; otherwise Size
            // 1000, TransferredSize 400, Speed 200 gives 600 / 200 = 3.
            if (Speed <= 0)
                return float.MaxValue;
            float remainingSize = Size - TransferredSize;
            float seconds = remainingSize / Speed;

            return seconds;
        }
    }
}

/*
 * Waits until every batch settles; a failed or canceled batch makes the await throw.
 */
namespace Downloader.Helpers;

internal static class BatchTaskExtensions
{
    public static async Task WhenAllAsync(this IEnumerable<BatchTask> tasks)
    {
        await Task.WhenAll(tasks.Select(x => x.WhenCompleteAsync()));
    }
}

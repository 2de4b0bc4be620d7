/*
 * Awaits a set of TaskPoolTask items by joining their WhenCompleteAsync tasks through
 * Task.WhenAll.
 */
namespace Common;

public static partial class TaskPoolTaskExtensions
{
  public static async Task WhenAllAsync(
      this IEnumerable<TaskPoolTask> tasks)
  {
    await Task.WhenAll(tasks.Select(x => x.WhenCompleteAsync()));
  }
}

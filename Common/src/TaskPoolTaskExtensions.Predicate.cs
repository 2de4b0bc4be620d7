/*
 * Checks each task's IsComplete; an empty sequence yields true, since Enumerable.All does.
 */
namespace Common;

public static partial class TaskPoolTaskExtensions
{
  public static bool AreAllCompleted(
      this IEnumerable<TaskPoolTask> tasks) => tasks.All(x => x.IsComplete);
}

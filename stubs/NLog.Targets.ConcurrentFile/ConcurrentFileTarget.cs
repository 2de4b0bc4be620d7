// Stand-in for the NLog.Targets.ConcurrentFile package, which is not served here: the program only
// registers the target type, so NLog's own FileTarget does the writing under the "ConcurrentFile" name.
namespace NLog.Targets;

[Target("ConcurrentFile")]
public class ConcurrentFileTarget : FileTarget
{
}

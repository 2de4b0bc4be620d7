/*
 * Reads a process environment variable and returns the given default when it is unset, empty or
 * only whitespace.
 */
namespace Application.Services;

public class EnvironmentService : IEnvironmentService
{
    public string GetEnvironmentVariable(string name, string defaultValue = null)
    {
        var rtn = System.Environment.GetEnvironmentVariable(name);

        if (string.IsNullOrWhiteSpace(rtn))
            return defaultValue;
        else
            return rtn;
    }
}

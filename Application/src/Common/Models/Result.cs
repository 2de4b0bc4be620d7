/*
 * Reports an operation's success or failure together with a fixed array of error messages.
 */
namespace Application.Common.Models;

public class Result
{
    /// <summary>
    /// ToArray copies the errors, so later changes to the passed sequence don't show here.
    /// </summary>
    internal Result(bool succeeded, IEnumerable<string> errors)
    {
        Succeeded = succeeded;
        Errors = errors.ToArray();
    }

    public bool Succeeded { get; init; }

    public string[] Errors { get; init; }

    public static Result Success()
    {
        return new Result(true, Array.Empty<string>());
    }

    public static Result Failure(IEnumerable<string> errors)
    {
        return new Result(false, errors);
    }
}

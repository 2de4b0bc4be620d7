/*
 * Declares an exception type with no message or data of its own, for refused access.
 */
namespace Application.Common.Exceptions;

public class ForbiddenAccessException : Exception
{
    public ForbiddenAccessException() : base() { }
}

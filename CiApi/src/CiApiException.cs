using System.Linq;
using System.Net;

namespace CiApi;

/// <summary>
/// Exception thrown when a CI API error occurs.
/// </summary>
public class CiApiException(string message) : Exception(message)
{
    /// <summary>
    /// Gets the HTTP status code of the response.
    /// </summary>
    public HttpStatusCode? HttpStatusCode { get; set; }

    /// <summary>
    /// Gets the request ID for tracking purposes.
    /// </summary>
    public string? RequestId { get; set; }

    /// <summary>
    /// Gets the error code from the API response.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// Gets the list of specific errors from the API response.
    /// </summary>
    public List<CiErrorItem>? Errors { get; set; }

    /// <summary>
    /// Gets a value indicating whether the exception represents an insufficient space error.
    /// </summary>
    public bool IsInsufficientSpaceAvailableError()
    {
        // Compared with ordinal equality, so only this exact casing matches; a null Code from a
        // response without one returns false.
        return this.Code == "InsufficientSpaceAvailable";
    }

    /// <summary>
    /// Creates a CiApiException from an error response.
    /// </summary>
    /// <param name="errorDto">The error DTO from the API.</param>
    /// <param name="statusCode">The HTTP status code.</param>
    /// <returns>A configured CiApiException instance.</returns>
    internal static CiApiException FromErrorResponse(
        CiApiErrorDto? errorDto,
        HttpStatusCode? statusCode)
    {
        // Falls back to a status-based message when the body held no error DTO or no message; a
        // null status prints as 0 with empty parentheses.
        var message = errorDto?.Message ??
                      $"Request failed with status code {(int)statusCode.GetValueOrDefault()} ({statusCode}).";

        // Errors stays null when errorDto is null, so callers must null-check it rather than
        // assume an empty list.
        return new CiApiException(message)
        {
            RequestId = errorDto?.RequestId,
            Code = errorDto?.Code,
            HttpStatusCode = statusCode,
            Errors = errorDto?.Errors.Select(error => new CiErrorItem
            {
                Id = error.Id,
                Name = error.Name,
                Kind = error.Kind,
                Code = error.ErrorCode,
                Message = error.ErrorMessage
            }).ToList()
        };
    }
}

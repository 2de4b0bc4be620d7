/*
 * Response that returns the echoed message text.
 */
using Application.Common.Interfaces;

namespace Application.Echo.Requests;

public class EchoTestResponse : IApplicationResponse
{
    public string Message { get; set; }
}

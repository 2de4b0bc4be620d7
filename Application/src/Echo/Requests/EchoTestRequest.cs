/*
 * Request carrying an optional id and message, answered with an EchoTestResponse through the
 * application request pipeline.
 */
using Application.Common;
using Application.Common.Interfaces;
using FluentValidation;

namespace Application.Echo.Requests;

public class EchoTestRequest : IApplicationRequest<EchoTestResponse>
{
    public string? Id { get; set; }
    
    public string? Message { get; set; }
}

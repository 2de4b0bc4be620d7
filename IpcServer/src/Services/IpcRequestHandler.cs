/*
 * Turns one IPC request into one response. Types starting with "SYSTEM-" are answered locally.
 * Every other type is mapped by IRequestTypeMapper to a request object and sent through MediatR,
 * and the result is serialized as the response Content. Exceptions become status codes: a
 * NotFoundException gives 404, a FluentValidation.ValidationException gives 400, and anything else
 * gives 500. Each error is logged before the response is built. Every response copies the
 * request's Id, and the Type as well except for SYSTEM-WAKE_UP, which replies with SYSTEM-AWAKE.
 */
using IpcServer.Models;
using FluentValidation;
using MediatR;
using Application.Common.Mappings;
using Ardalis.GuardClauses;
using System.Net;
using IpcServer.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace IpcServer.Services;

public class IpcRequestHandler : IIpcRequestHandler
{
    private IMediator _mediator;
    private IRequestTypeMapper _requestMapper;
    private IHostEnvironment _environment;
    private ILogger<IpcRequestHandler> _logger;

    public IpcRequestHandler(IMediator mediator, IRequestTypeMapper requestMapper, 
        IHostEnvironment environment, ILogger<IpcRequestHandler> logger)
    {
        _mediator = mediator;
        _requestMapper = requestMapper;
        _environment = environment;
        _logger = logger;
    }

    public async Task<IpcResponseMessage> HandleAsync(IpcRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // A null Type throws here, and the general catch turns that into a 500 response.
            if (IsSystemMessage(request))
            {
                return HandleSystemMessage(request);
            }

            if (request.Content == null)
            {
                throw new Exception("Request content is null");
            }

            // The mapper receives both the type string and the raw content; a null result means
            // the type is unknown and becomes a 500 error.
            var requestType = _requestMapper.MapRequest(request.Type, request.Content);

            if (requestType == null)
            {
                throw new Exception($"Request type {request.Type} not found");
            }

            // Whatever the MediatR handler returns is passed to Ok and serialized as Content,
            // including null.
            var response = await _mediator.Send(requestType, cancellationToken);
            return Ok(request, response);
        }
        catch (NotFoundException ex)
        {
            return NotFound(request, ex);
        }
        catch (Exception ex) when (ex is FluentValidation.ValidationException)
        {
            return BadRequest(request, ex.Message, ex);
        }
        catch (Exception ex)
        {
            return Error(request, ex);
        }
    }

    private void LogRequestError(HttpStatusCode statusCode, Exception e, IpcRequestMessage request)
    {

        // Request content can be large or sensitive, so it is added to the log only in Development
        // or Staging; elsewhere only the type and status are logged.
        var logError = _environment.IsDevelopment() || _environment.IsStaging();
        
        var requestType = request.Type;
        string requestContent = null;

        if (logError)
        {
            requestContent = $" - {request.Content}";
        }
        
        _logger.LogError(e, "❌ Ipc Request Failed: {@Type} - {@StatusCode}{@RequestContent}",
            requestType, statusCode, requestContent);
    }

    private bool IsSystemMessage(IpcRequestMessage request)
    {
        // The prefix test is case-sensitive, so "system-wake_up" goes through the mapper instead.
        return request.Type.StartsWith("SYSTEM-");
    }

    private IpcResponseMessage HandleSystemMessage(IpcRequestMessage request)
    {

        // Only SYSTEM-WAKE_UP and SYSTEM-HEALTH_CHECK are known. Any other SYSTEM- type throws
        // below and reaches the caller as a 500 response.
        if (request.Type == "SYSTEM-WAKE_UP")
        {
            return new IpcResponseMessage
            {
                Id = request.Id,
                Type = "SYSTEM-AWAKE",
                StatusCode = System.Net.HttpStatusCode.OK,
                Content = JsonHelper.Serialize(new { message = "SYSTEM-AWAKE" })
            };
        }
        else if (request.Type == "SYSTEM-HEALTH_CHECK")
        {
            return new IpcResponseMessage
            {
                Id = request.Id,
                Type = "SYSTEM-HEALTH_CHECK",
                StatusCode = System.Net.HttpStatusCode.OK,
                Content = JsonHelper.Serialize(new { message = "I'm alive!" })
            };
        }
        throw new Exception($"Unknown system message type: {request.Type}");
    }

    private IpcResponseMessage Ok(IpcRequestMessage request, object content)
    {
        return new IpcResponseMessage
        {
            Id = request.Id,
            Type = request.Type,
            StatusCode = System.Net.HttpStatusCode.OK,
            Content = JsonHelper.Serialize(content)
        };
    }

    /// <summary>
    /// The full exception text, stack trace included, is sent to the client in Content.
    /// </summary>
    private IpcResponseMessage Error(IpcRequestMessage request, Exception e)
    {
        LogRequestError(HttpStatusCode.InternalServerError, e, request);

        return new IpcResponseMessage
        {
            Id = request.Id,
            Type = request.Type,
            StatusCode = System.Net.HttpStatusCode.InternalServerError,
            Content = JsonHelper.Serialize(new
            {
                error = e.ToString(),
                internalErrorCode = System.Net.HttpStatusCode.InternalServerError
            })
        };

    }

    private IpcResponseMessage NotFound(IpcRequestMessage request, Exception e)
    {
        LogRequestError(HttpStatusCode.NotFound, e, request);

        return new IpcResponseMessage
        {
            Id = request.Id,
            Type = request.Type,
            StatusCode = HttpStatusCode.NotFound,
            Content = JsonHelper.Serialize(new
            {
                error = e.ToString(),
                internalErrorCode = HttpStatusCode.NotFound
            })
        };

    }

    /// <summary>
    /// The validation message, stack trace and inner exception details are sent as separate fields
    /// instead of one exception string.
    /// </summary>
    private IpcResponseMessage BadRequest(IpcRequestMessage request, string message, Exception e)
    {
        LogRequestError(HttpStatusCode.BadRequest, e, request);

        return new IpcResponseMessage
        {
            Id = request.Id,
            Type = request.Type,
            StatusCode = HttpStatusCode.BadRequest,
            Content = JsonHelper.Serialize(new
            {
                error = message,
                internalErrorCode = HttpStatusCode.BadRequest,
                stackTrace = e.StackTrace,
                innerError = e.InnerException?.Message,
                innerErrorStackTrace = e.InnerException?.StackTrace
            })
        };
    }
}

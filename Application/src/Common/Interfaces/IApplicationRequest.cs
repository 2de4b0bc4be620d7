namespace Application.Common.Interfaces;

/// <summary>
/// A request that the front end sends over IPC by its class name.
/// </summary>
public interface IApplicationRequest : IRequest;

public interface IApplicationRequest<out TResponse> : IRequest<TResponse>;

/// <summary>
/// The reply of an IApplicationRequest.
/// </summary>
public interface IApplicationResponse;

/*
 * Holds the message shapes exchanged over the channel; Content holds JSON text, and Id pairs
 * replies with requests.
 */
using System.Net;

namespace IpcServer.Models;

public class IpcMessage
{
    public string Id { get; set; }
    public virtual string Type { get; set; }
    public string Content { get; set; }
}

public class IpcRequestMessage : IpcMessage
{
}

public class IpcResponseMessage : IpcMessage
{
    public HttpStatusCode StatusCode { get; set; }
    public string StatusDescription => StatusCode.ToString();
}

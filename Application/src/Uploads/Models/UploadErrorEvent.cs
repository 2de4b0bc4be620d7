/*
 * Event data for a failed upload: error code, message, stack trace, HTTP status, and the upload
 * and asset ids.
 */
using System.Net;

namespace Application.Uploads.Models;

public class UploadErrorEvent(string id, string type) : ApplicationEvent(id, type), IUploadEventData
{
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? StackTrace { get; set; }
    public HttpStatusCode HttpStatusCode { get; set; }
    public string? UploadId { get; set; }
    public string? AssetId { get; set; }
}

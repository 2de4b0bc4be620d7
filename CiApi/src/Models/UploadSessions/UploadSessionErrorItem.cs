/*
 * One rejected upload session item, identified by Index and CorrelationId, with an error Code and
 * Message.
 */
namespace CiApi.Models.UploadSessions;

/// <summary>
/// Error item in an upload session response
/// </summary>
public class UploadSessionErrorItem
{
    public required int Index { get; set; }
    public required string CorrelationId { get; set; }
    public required string Name { get; set; }
    public required string Code { get; set; }
    public required string Message { get; set; }

    public bool IsInsufficientSpaceAvailableError()
    {
        // Exact, case-sensitive match on Code.
        return Code == "InsufficientSpaceAvailable";
    }
}

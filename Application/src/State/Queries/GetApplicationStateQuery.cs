/*
 * Declares a request that takes no arguments and answers with a snapshot of batch counts and
 * transfer speeds.
 */
namespace Application.State.Queries;

public class GetApplicationStateQuery : IRequest<ApplicationStateDto>
{
}

public record ApplicationStateDto
{
    public required int InProgressDownloadBatchCount { get; set; }

    public required int InProgressUploadBatchCount { get; set; }

    public required int CompletedBatchCount { get; set; }

    /// <summary>
    /// Computed on each read from the two in-progress counts, e.g. 3 downloads plus 2 uploads give
    /// 5.
    /// </summary>
    public long InProgressBatchCount => InProgressDownloadBatchCount + InProgressUploadBatchCount;

    public required long DownloadSpeed { get; set; }

    public required long UploadSpeed { get; set; }

    public required long PausedBatchCount { get; set; }
}

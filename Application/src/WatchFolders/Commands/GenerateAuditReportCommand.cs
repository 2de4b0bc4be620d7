/*
 * Defines the request for producing an audit report and its response. The response carries the
 * written file's path and the total number of records.
 */
using Application.WatchFolders.Services;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public class GenerateAuditReportCommand : IRequest<GenerateAuditReportCommandResponse>
{
    public required string DestinationPath { get; set; }
    public required string Path { get; set; }
    /// <summary>
    /// CiId is the only member callers may leave unset.
    /// </summary>
    public string CiId { get; set; }
    public required int ReportBufferSize { get; set; } = 1000;
}

public class GenerateAuditReportCommandResponse
{
    public required string FilePath {  get; set; }
    public required long TotalRecords { get; set; }
}

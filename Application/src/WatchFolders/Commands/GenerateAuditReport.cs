/*
 * Exports watch audit entries whose resource path starts with the requested path, or whose CI ID
 * equals the requested one, to a CSV file. Handle delegates to GenerateReportAsync, which writes a
 * hand-built header row and then calls GetPageAsync repeatedly, advancing an offset by each page's
 * size until an empty page comes back. Each page is read without change tracking and mapped to
 * AuditReportRecord rows, whose Index attributes fix the column order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using Application.Common.Interfaces;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using IndexAttribute = CsvHelper.Configuration.Attributes.IndexAttribute;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Commands;

public class GenerateAuditReportCommandHandler(
    IApplicationDbContext dbContext)
    : IRequestHandler<GenerateAuditReportCommand,
        GenerateAuditReportCommandResponse>
{
    public async Task<GenerateAuditReportCommandResponse> Handle(
        GenerateAuditReportCommand request,
        CancellationToken cancellationToken)
    {
        // The returned count covers data rows only, not the header row.
        var recordsCount = await GenerateReportAsync(request,
            cancellationToken);

        return new GenerateAuditReportCommandResponse
        {
            FilePath = request.DestinationPath, TotalRecords = recordsCount
        };
    }

    private async Task<long> GenerateReportAsync(
        GenerateAuditReportCommand command,
        CancellationToken cancellationToken)
    {
        await using var writer = new StreamWriter(command.DestinationPath);
        // Automatic headers are off because the header row is written by hand below, using display
        // names like "Previous Path" instead of property names; the false argument lets the
        // CsvWriter dispose the StreamWriter.
        await using var csv = new CsvWriter(writer,
            new CsvHelper.Configuration.CsvConfiguration(
                CultureInfo.CurrentCulture)
            {
                HasHeaderRecord = false,
                Encoding = Encoding.UTF8
            }, false);
        // Keep these six names in the same order as the Index values on AuditReportRecord, since
        // data rows are laid out by those indices.
        csv.WriteField("Time");
        csv.WriteField("Category");
        csv.WriteField("Message");
        csv.WriteField("Path");
        csv.WriteField("Previous Path");
        csv.WriteField("CI ID");
        await csv.NextRecordAsync();

        var skip = 0;
        long totalRecords = 0;
        var take = command.ReportBufferSize;
        var page = await GetPageAsync(command, skip, take, cancellationToken);
        // The loop ends only on an empty page, so a short last page still costs one more query:
        // 250 matches with a buffer of 100 read pages of 100, 100, 50, then 0.
        while (page.Count > 0)
        {
            await csv.WriteRecordsAsync(page, cancellationToken);
            totalRecords += page.Count;
            skip += page.Count;
            page = await GetPageAsync(command, skip, take, cancellationToken);
        }

        return totalRecords;
    }

    private async Task<List<AuditReportRecord>> GetPageAsync(
        GenerateAuditReportCommand command, int skip, int take,
        CancellationToken cancellationToken)
    {
        // Ordering by CreatedOn and then Id gives a total order, so consecutive Skip/Take windows
        // neither repeat nor drop entries that share a timestamp.
        var entries = await dbContext.WatchAuditEntries
            .AsNoTracking()
            .Where(entry => entry.ResourcePath.StartsWith(command.Path) ||
                            (entry.CiId != null &&
                             entry.CiId == command.CiId))
            .OrderBy(entry => entry.CreatedOn)
            .ThenBy(entry => entry.Id)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        // Times are shifted to local time and formatted with the current culture, and Category is
        // written as its enum name through the "G" format.
        return entries.Select(e => new AuditReportRecord
        {
            Time = e.CreatedOn.ToLocalTime()
                .ToString(CultureInfo.CurrentCulture),
            Category = e.Category.ToString("G"),
            Message = e.Message,
            Path = e.ResourcePath,
            PreviousPath = e.PreviousResourcePath,
            CiId = e.CiId
        }).ToList();
    }
}

/// <summary>
/// Holds one CSV data row, and Index 0 to 5 set each property's column position for
/// WriteRecordsAsync.
/// </summary>
public class AuditReportRecord
{
    [Index(0)]
    public required string Time { get; set; }

    [Index(1)]
    public required string Category { get; set; }

    [Index(2)]
    public required string Message { get; set; }

    [Index(3)]
    public required string Path { get; set; }

    [Index(4)]
    public required string PreviousPath { get; set; }

    [Index(5)]
    public required string CiId { get; set; }
}

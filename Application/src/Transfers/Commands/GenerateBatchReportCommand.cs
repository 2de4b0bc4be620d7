/*
 * Writes a CSV report of one batch's asset items to a file path chosen by the caller, and returns
 * that path with the number of data rows written. A header row of caller-supplied heading texts is
 * written by hand. Asset items are then read from the database in pages ordered by name, and each
 * item is mapped to a BatchReportRecord whose Index attributes fix the column order. Each page is
 * appended to the file. Date and time cells go through the command's formatting helpers, which
 * fall back to fixed formatting when the caller's pattern is rejected, and NetworkName and
 * SpaceName from the request are repeated on every row.
 */
using System.Globalization;
using System.Text;
using Application.Common.Interfaces;
using CsvHelper;
using CsvHelper.Configuration;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Application.Transfers.Commands;

public class GenerateBatchReportCommand : IRequest<GenerateBatchReportCommandResponse>
{
    public required string DestinationPath { get; set; }

    public required long BatchId { get; set; }

    public required string NetworkName { get; set; }

    public required string SpaceName { get; set; }

    public required ReportLocalizationData LocalizationData { get; set; }

    /// <summary>
    /// Because the property is required, every object initializer must set it, so the 1000 here is
    /// replaced by the caller's value. A value of 0 makes the first page empty, so only the header
    /// row is written.
    /// </summary>
    public required int ReportBufferSize { get; set; } = 1000;

    /// <summary>
    /// Returns null for a missing date. Otherwise it converts to local time and applies the
    /// ShortDate pattern, falling back to the invariant culture's general format if the pattern
    /// throws. Callers in this file already pass local values, and ToLocalTime leaves a Local-kind
    /// value unchanged, so the second conversion does not shift it.
    /// </summary>
    public string? TryFormatDate(DateTime? date)
    {
        if (!date.HasValue)
        {
            return null;
        }

        try
        {
            var value = date.Value;
            value = value.ToLocalTime();
            // Culture-sensitive parts of the pattern follow the current culture; for example, "/"
            // in "MM/dd/yyyy" becomes the current culture's date separator.
            return value.ToString(LocalizationData.Formats.ShortDate);
        }
        catch
        {
            var value = date.Value;
            value = value.ToLocalTime();
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Applies the Time pattern to a TimeSpan. If the pattern is invalid for TimeSpan, the catch
    /// returns the constant format instead, e.g. 14:05:09.
    /// </summary>
    public string TryFormatTime(TimeSpan time)
    {
        try
        {
            return time.ToString(LocalizationData.Formats.Time);
        }
        catch
        {
            return time.ToString();
        }
    }
}

public class GenerateBatchReportCommandResponse
{
    public required string FilePath { get; set; }

    public required long TotalRecords { get; set; }
}

public class GenerateBatchReportCommandHandler(IApplicationDbContext dbContext)
    : IRequestHandler<GenerateBatchReportCommand, GenerateBatchReportCommandResponse>
{
    private readonly IApplicationDbContext _dbContext = dbContext;

    public async Task<GenerateBatchReportCommandResponse> Handle(GenerateBatchReportCommand request, CancellationToken cancellationToken)
    {
        var totalRecords = await GenerateReportAsync(request, cancellationToken);

        return new GenerateBatchReportCommandResponse
        {
            FilePath = request.DestinationPath,
            TotalRecords = totalRecords,
        };
    }

    /// <summary>
    /// StreamWriter creates or overwrites the file at DestinationPath. The CsvWriter is disposed
    /// before the writer, which flushes pending output to the file.
    /// </summary>
    private async Task<long> GenerateReportAsync(GenerateBatchReportCommand command, CancellationToken cancellationToken)
    {
        await using var writer = new StreamWriter(command.DestinationPath);

        // Automatic headers are off because the library would otherwise write property names as a
        // header; the localized header is written by hand below. The current culture also drives
        // number formatting and the default field delimiter.
        await using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.CurrentCulture)
        {
            HasHeaderRecord = false,
            Encoding = Encoding.UTF8,
        });

        // Heading order must match the Index attributes on BatchReportRecord, or headings and
        // values would be misaligned.
        csv.WriteField(command.LocalizationData.Headings.BatchId);
        csv.WriteField(command.LocalizationData.Headings.FileId);
        csv.WriteField(command.LocalizationData.Headings.FileName);
        csv.WriteField(command.LocalizationData.Headings.FileSize);
        csv.WriteField(command.LocalizationData.Headings.TransferType);
        csv.WriteField(command.LocalizationData.Headings.RequestDate);
        csv.WriteField(command.LocalizationData.Headings.RequestTime);
        csv.WriteField(command.LocalizationData.Headings.TransferStatus);
        csv.WriteField(command.LocalizationData.Headings.TransferDate);
        csv.WriteField(command.LocalizationData.Headings.TransferTime);
        csv.WriteField(command.LocalizationData.Headings.LocalMd5Checksum);
        csv.WriteField(command.LocalizationData.Headings.CiMd5Checksum);
        csv.WriteField(command.LocalizationData.Headings.NetworkName);
        csv.WriteField(command.LocalizationData.Headings.SpaceName);
        csv.WriteField(command.LocalizationData.Headings.LocalPath);
        await csv.NextRecordAsync();

        // Offset paging: skip grows by the rows actually returned, and the loop stops at the first
        // empty page. With a buffer of 1000 and 2500 assets, pages hold 1000, 1000 and 500 rows,
        // then a read at skip 2500 returns nothing, giving a total of 2500.
        var skip = 0;
        long totalRecords = 0;
        var take = command.ReportBufferSize;

        var page = await GetPageAsync(command, skip, take, cancellationToken);

        while (page.Count > 0)
        {
            // Writes each record as one row; no header is repeated per page because automatic
            // headers are off.
            await csv.WriteRecordsAsync(page, cancellationToken);

            totalRecords += page.Count;
            skip += page.Count;
            page = await GetPageAsync(command, skip, take, cancellationToken);
        }

        return totalRecords;
    }

    private async Task<List<BatchReportRecord>> GetPageAsync(
        GenerateBatchReportCommand command,
        int skip,
        int take,
        CancellationToken cancellationToken)
    {
        // Reads only Asset items of the requested batch, without change tracking since they are
        // only mapped. Ordering by Name gives Skip and Take a defined sequence to page through.
        var assets = await _dbContext.BatchItems
            .AsNoTracking()
            .Where(a => a.Type == BatchItemType.Asset)
            .Where(a => a.BatchId == command.BatchId)
            .OrderBy(a => a.Name)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        return MapAssets(assets, command);
    }

    private List<BatchReportRecord> MapAssets(List<BatchItem> assets, GenerateBatchReportCommand command)
    {
        // The "G" format writes enum member names. Request and transfer times take TimeOfDay after
        // local conversion, so they show local clock time. A missing TransferredOn yields a null
        // date and an empty time string.
        return assets.Select(a =>
        {
            return new BatchReportRecord
            {
                BatchId = a.BatchId,
                FileId = a.CiId,
                FileName = a.Name,
                FileSize = a.Size.ToString(),
                TransferType = a.Direction.ToString("G"),
                RequestDate = command.TryFormatDate(a.CreatedOn.ToLocalTime()),
                RequestTime = command.TryFormatTime(a.CreatedOn.ToLocalTime().TimeOfDay),
                TransferStatus = a.TransferStatus.ToString("G"),
                TransferDate = command.TryFormatDate(a.TransferredOn?.ToLocalTime()),
                TransferTime = a.TransferredOn.HasValue ? command.TryFormatTime(a.TransferredOn.Value.ToLocalTime().TimeOfDay) : "",
                LocalMd5Checksum = a.LocalMd5Checksum,
                CiMd5Checksum = a.CiMd5Checksum,
                NetworkName = command.NetworkName,
                SpaceName = command.SpaceName,
                LocalPath = a.Path,
            };
        }).ToList();
    }
}

/// <summary>
/// Shape of one CSV data row; the Index attributes place the properties in columns 0 to 14, in the
/// same order as the hand-written header.
/// </summary>
public class BatchReportRecord
{
    [CsvHelper.Configuration.Attributes.Index(0)]
    public required long? BatchId { get; set; }

    [CsvHelper.Configuration.Attributes.Index(1)]
    public required string FileId { get; set; }

    [CsvHelper.Configuration.Attributes.Index(2)]
    public required string FileName { get; set; }

    [CsvHelper.Configuration.Attributes.Index(3)]
    public required string FileSize { get; set; }

    [CsvHelper.Configuration.Attributes.Index(4)]
    public required string TransferType { get; set; }

    [CsvHelper.Configuration.Attributes.Index(5)]
    public required string RequestDate { get; set; }

    [CsvHelper.Configuration.Attributes.Index(6)]
    public required string RequestTime { get; set; }

    [CsvHelper.Configuration.Attributes.Index(7)]
    public required string TransferStatus { get; set; }

    [CsvHelper.Configuration.Attributes.Index(8)]
    public required string TransferDate { get; set; }

    [CsvHelper.Configuration.Attributes.Index(9)]
    public required string TransferTime { get; set; }

    [CsvHelper.Configuration.Attributes.Index(10)]
    public required string LocalMd5Checksum { get; set; }

    [CsvHelper.Configuration.Attributes.Index(11)]
    public required string CiMd5Checksum { get; set; }

    [CsvHelper.Configuration.Attributes.Index(12)]
    public required string NetworkName { get; set; }

    [CsvHelper.Configuration.Attributes.Index(13)]
    public required string SpaceName { get; set; }

    [CsvHelper.Configuration.Attributes.Index(14)]
    public required string LocalPath { get; set; }
}

/// <summary>
/// Caller-supplied heading texts and format patterns used to localize the report.
/// </summary>
public class ReportLocalizationData
{
    public required Headings Headings { get; set; }

    public required Formats Formats { get; set; }
}

/// <summary>
/// Each property is required, so the literals here are overwritten by whatever the caller's
/// initializer sets.
/// </summary>
public class Headings
{
    public required string BatchId { get; set; } = "Batch Id";

    public required string FileId { get; set; } = "File Id";

    public required string FileName { get; set; } = "File Name";

    public required string FileSize { get; set; } = "File Size";

    public required string TransferType { get; set; } = "Transfer Type";

    public required string RequestDate { get; set; } = "Request Date";

    public required string RequestTime { get; set; } = "Request Time";

    public required string TransferStatus { get; set; } = "Transfer TransferStatus";

    public required string TransferDate { get; set; } = "Transfer Date";

    public required string TransferTime { get; set; } = "Transfer Time";

    public required string LocalMd5Checksum { get; set; } = "Local MD5 Checksum";

    public required string CiMd5Checksum { get; set; } = "CI MD5 Checksum";

    public required string NetworkName { get; set; } = "Network Name";

    public required string SpaceName { get; set; } = "Space Name";

    public required string LocalPath { get; set; } = "Local Path";
}

/// <summary>
/// ShortDate is a DateTime custom pattern and Time a TimeSpan custom pattern. The colons in Time
/// are escaped because TimeSpan patterns reject unescaped ':', and "hh" there means hours 0 to 23,
/// not a 12-hour clock.
/// </summary>
public class Formats
{
    public required string ShortDate { get; set; } = "MM/dd/yyyy";

    public required string Time { get; set; } = @"hh\:mm\:ss";
}

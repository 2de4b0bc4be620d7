/*
 * Packs every file under the directory named by the APP_LOGS_PATH environment variable, subfolders
 * included, into a zip at the requested path and returns that path. A missing variable or
 * directory throws before anything is written. Any existing file at the destination is deleted
 * first.
 */
using Application.Services;
using MediatR;

namespace Application.Configuration.Commands;

public class ExportLogsCommand : IRequest<ExportLogsCommandResponse>
{
    /// <summary>
    /// Full path of the zip file to create, and any file already there is replaced.
    /// </summary>
    public required string DestinationPath { get; set; }
}

public class ExportLogsCommandResponse
{
    public required string FilePath { get; set; }
}

public class ExportLogsCommandHandler(IEnvironmentService environmentService) : IRequestHandler<ExportLogsCommand, ExportLogsCommandResponse>
{
    public async Task<ExportLogsCommandResponse> Handle(ExportLogsCommand request, CancellationToken cancellationToken)
    {
        string logsPath = environmentService.GetEnvironmentVariable("APP_LOGS_PATH", null) 
                         ?? throw new InvalidOperationException("APP_LOGS_PATH environment variable is not set.");

        // Check if logs directory exists
        if (!Directory.Exists(logsPath))
        {
            throw new DirectoryNotFoundException($"Logs directory not found: {logsPath}");
        }

        if (File.Exists(request.DestinationPath))
        {
            // Deleting first is needed because ZipArchiveMode.Create will not open over an
            // existing file.
            File.Delete(request.DestinationPath);
        }

        // The synchronous zip work runs on a thread-pool thread. The token only stops it from
        // starting and does not interrupt it once it is running.
        await Task.Run(() =>
        {
            using var zip = System.IO.Compression.ZipFile.Open(request.DestinationPath, System.IO.Compression.ZipArchiveMode.Create);

            foreach (var filePath in Directory.EnumerateFiles(logsPath, "*", SearchOption.AllDirectories))
            {
                // Entry names keep the folder layout, so logs/app/2.txt under logs becomes
                // app/2.txt in the archive.
                var relativePath = Path.GetRelativePath(logsPath, filePath);
                var entry = zip.CreateEntry(relativePath, System.IO.Compression.CompressionLevel.Optimal);

                using var entryStream = entry.Open();
                // FileShare.ReadWrite allows reading files that a logger still holds open for
                // writing.
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fileStream.CopyTo(entryStream);
            }
        }, cancellationToken);
        
        return new ExportLogsCommandResponse()
        {
            FilePath = request.DestinationPath
        };
    }
}

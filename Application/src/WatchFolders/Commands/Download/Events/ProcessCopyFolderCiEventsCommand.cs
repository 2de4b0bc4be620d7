using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public record ProcessCopyFolderCiEventsCommand(Domain.Entities.CiEvent CopyFolderEvent) : IRequest;

public class ProcessCopyFolderCiEventsCommandHandler(IApplicationDbContext dbContext, IFileCollisionHelper collisionHelper, ILogger<ProcessCopyFolderCiEventsCommandHandler> logger) : IRequestHandler<ProcessCopyFolderCiEventsCommand>
{
    public async Task Handle(ProcessCopyFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing copy folder event {FolderId}", request.CopyFolderEvent.SourceWatchDirectoryId);
    }
    
    /// <summary>
    /// Recursively copies the source tree into the destination, creating missing destination
    /// folders. A missing source throws before anything is created.
    /// </summary>
    private void DirectoryCopy(
        string sourceDirName, string destDirName)
    {
        DirectoryInfo dir = new DirectoryInfo(sourceDirName);

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(
                "Source directory does not exist or could not be found: "
                + sourceDirName);
        }

        // Get the subdirectories for the specified directory.
        DirectoryInfo[] dirs = dir.GetDirectories();

        // If the destination directory doesn't exist, create it.
        if (!Directory.Exists(destDirName))
        {
            Directory.CreateDirectory(destDirName);
        }

        // Get the files in the directory and copy them to the new location.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo file in files)
        {
            string temppath = Path.Combine(destDirName, file.Name);
            // Overwrite is false, so a same-named existing file throws and stops the copy, leaving
            // already-copied files in place.
            file.CopyTo(temppath, false);
        }

        // Copy subdirectories and their contents to new location.
        foreach (DirectoryInfo subdir in dirs)
        {
            string temppath = Path.Combine(destDirName, subdir.Name);
            // Runs only after all files at this level, copying each subfolder into a same-named
            // folder under the destination.
            DirectoryCopy(subdir.FullName, temppath);
        }
    }
}

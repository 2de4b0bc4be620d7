/*
 * Finds a free path for a file by inserting " (n)" before its extension. It first scans the disk
 * for the lowest free counter. That counter then seeds a second loop, which also rejects any path
 * already recorded in WatchFiles or WatchDirectories and rechecks the disk each round. Only the
 * second loop's path is returned.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.WatchFolders.Extensions;
using CiApi.Models;
using CiApi.Models.Common;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.WatchFolders.Helpers;

public class FileCollisionHelper : IFileCollisionHelper
{
    private readonly IApplicationDbContext dbContext;
	private readonly IFileSystemService fileSystem;

    public FileCollisionHelper(IApplicationDbContext dbContext, IFileSystemService fileSystem)
	{
        this.dbContext = dbContext;
        this.fileSystem = fileSystem;
    }

    public async Task<string> GetUniqueFilePathAsync(string path, CancellationToken cancellationToken)
    {
        string fileName = Path.GetFileName(path);
        string dirName = Path.GetDirectoryName(path);

        // The local path is discarded; only its counter is used, so the database search starts at
        // the first name free on disk.
        GetUniqueLocalPath(dirName, fileName, out var counter);
        string dbPath = await GetUniqueDatabasePathAsync(dirName, fileName, counter, cancellationToken);
        return dbPath;
    }

    /// <summary>
    /// Example: if report.pdf and "report (1).pdf" both exist as a file or a directory, counter
    /// ends at 2 and "report (2).pdf" is returned. If report.pdf is free, counter stays 0.
    /// </summary>
    private string GetUniqueLocalPath(string directory, string fileName, out int counter)
    {
        counter = 0;

        string candidatePath = Path.Combine(directory, fileName);
        if (!fileSystem.FileExists(candidatePath) && !fileSystem.DirectoryExists(candidatePath))
            return candidatePath;

        // For "a.tar.gz" this splits into "a.tar" and ".gz", giving "a.tar (1).gz".
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        counter = 1;
        while (true)
        {
            string updatedName = $"{nameWithoutExtension} ({counter}){extension}";
            candidatePath = Path.Combine(directory, updatedName);
            if (!fileSystem.FileExists(candidatePath) && !fileSystem.DirectoryExists(candidatePath))
                return candidatePath;
            counter++;
        }
    }

    private async Task<string> GetUniqueDatabasePathAsync(string directory, string fileName, int counter, CancellationToken cancellationToken)
    {
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        while (true)
        {
            // A counter of 0 means the plain name was free on disk, so it is tried unchanged
            // first.
            string updateFileName = counter == 0 ? fileName : $"{nameWithoutExtension} ({counter}){extension}";
            string candidatePath = Path.Combine(directory, updateFileName);

            // A candidate must pass four checks: no WatchFiles row, no WatchDirectories row, no
            // file and no directory at that path. The loop has no upper bound and ends only when
            // all four pass.
            bool dbExists = await dbContext.WatchFiles
                .AnyAsync(asset => asset.Path == candidatePath, cancellationToken);
            if (!dbExists)
            {
                bool assetExists = await dbContext.WatchDirectories
                    .AnyAsync(folder => folder.Path == candidatePath, cancellationToken);
                if (!assetExists && !fileSystem.FileExists(candidatePath) && !fileSystem.DirectoryExists(candidatePath))
                {
                    return candidatePath;
                }
            }

            counter++;
        }
    }
}

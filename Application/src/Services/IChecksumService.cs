/*
 * Contract that returns an MD5 checksum string for a file path, asynchronously and cancellably.
 */
using System.Security.Cryptography;
using Domain.Entities;

namespace Application.Services;

public interface IChecksumService
{
    Task<string> GetMd5ChecksumAsync(string filePath, CancellationToken cancellationToken);
}

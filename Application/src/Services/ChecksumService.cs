/*
 * Computes a file's MD5 hash by streaming it from disk and returns the hash as a lowercase
 * hexadecimal string.
 */
using System.Security.Cryptography;

namespace Application.Services;

public class ChecksumService : IChecksumService
{
    public async Task<string> GetMd5ChecksumAsync(string filePath, CancellationToken cancellationToken)
    {
        using var md5 = MD5.Create();
        await using var stream = File.OpenRead(filePath);
        var hash = await md5.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }
}

/*
 * Holds one shared access token; volatile reads and writes let other threads see the latest Set or
 * Clear.
 */
using System.Threading;

public sealed class AccessTokenAccessor : IAccessTokenAccessor
{
    private string? _token;

    public string? Current => Volatile.Read(ref _token);

    public void Set(string token)
    {
        Volatile.Write(ref _token, token);
    }

    public void Clear()
    {
        Volatile.Write(ref _token, null);
    }
}

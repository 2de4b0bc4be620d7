/// <summary>
/// Holds one current access-token string that can be replaced or cleared.
/// </summary>
public interface IAccessTokenAccessor
{
    string Current { get; }

    void Set(string token);

    void Clear();
}

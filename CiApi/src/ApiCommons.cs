using System.Text.Json;
using System.Text.Json.Serialization;

namespace CiApi;

/// <summary>
/// Contains helper methods that can be used by all interfaces and manage common API operations.
/// </summary>
public static class ApiCommons
{
    /// <summary>
    /// Schema validation is disabled for Api interfaces because of reflection cost.
    /// </summary>
    public static readonly JsonSerializerOptions ApiClientJsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/*
 * Builds the local API settings from configuration. The API is enabled when either a user data
 * path or a port is set, and the candidate ports, discovery file location and allowed origins are
 * derived from those values. A port string that cannot be used is kept in InvalidConfiguredPort
 * for a warning, and the default ports are used instead.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace IpcServer.LocalApi;

public sealed record LocalApiOptions(
    bool Enabled,
    IReadOnlyList<int> CandidatePorts,
    string? DiscoveryFilePath,
    IReadOnlySet<string> AllowedOrigins,
    string? InvalidConfiguredPort)
{
    public const int DefaultPort = 40739;
    public const int LastDefaultPort = 40748;
    public const int MaxPageSize = 100;
    public const string DiscoveryFileName = "local-transfer-status-api.json";

    /// <summary>
    /// Ten consecutive ports, 40739 through 40748 inclusive.
    /// </summary>
    public static IReadOnlyList<int> DefaultCandidatePorts { get; } = Enumerable.Range(DefaultPort, LastDefaultPort - DefaultPort + 1).ToArray();

    public static LocalApiOptions FromConfiguration(IConfiguration configuration)
    {
        var configuredPort = configuration["CI_TRANSFER_LOCAL_API_PORT"];
        var userDataPath = configuration["APP_USER_DATA_PATH"];
        // An invalid port string still counts as configured, so it enables the API on the default
        // ports.
        var enabled = !string.IsNullOrWhiteSpace(userDataPath) || !string.IsNullOrWhiteSpace(configuredPort);

        int? preferredPort = null;
        string? invalidConfiguredPort = null;
        if (!string.IsNullOrWhiteSpace(configuredPort))
        {
            // NumberStyles.None rejects signs, whitespace and separators, so "+80" and " 80" fail
            // to parse and "0" or "70000" fail the range check. All of these end up in
            // invalidConfiguredPort.
            if (int.TryParse(configuredPort, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort) && parsedPort is >= 1 and <= 65535)
            {
                preferredPort = parsedPort;
            }
            else
            {
                invalidConfiguredPort = configuredPort;
            }
        }

        var discoveryFilePath = string.IsNullOrWhiteSpace(userDataPath)
            ? null
            : Path.Combine(userDataPath, DiscoveryFileName);

        return new LocalApiOptions(
            enabled,
            BuildCandidatePorts(preferredPort),
            discoveryFilePath,
            ParseAllowedOrigins(configuration["CI_TRANSFER_LOCAL_API_ALLOWED_ORIGINS"]),
            invalidConfiguredPort);
    }

    private static IReadOnlyList<int> BuildCandidatePorts(int? preferredPort)
    {
        var result = new List<int>();
        if (preferredPort.HasValue)
        {
            result.Add(preferredPort.Value);
        }

        // The preferred port is removed from the defaults so it is not tried twice. For example,
        // 40741 gives 40741, 40739, 40740, then 40742 through 40748.
        result.AddRange(DefaultCandidatePorts.Where(port => port != preferredPort));
        return result;
    }

    private static IReadOnlySet<string> ParseAllowedOrigins(string? configuredOrigins)
    {
        if (string.IsNullOrWhiteSpace(configuredOrigins))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        return configuredOrigins
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}

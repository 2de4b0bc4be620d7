/*
 * Holds the environment variable names that the application reads, together with a contract for
 * reading a variable. The constants are the variable names themselves, not their values; callers
 * pass them to GetEnvironmentVariable, whose result is nullable and whose default is null unless
 * one is given.
 */
namespace Application.Services;

public static class EnvironmentVariableNames
{
    public const string AccessToken = "ACCESS_TOKEN";
    public const string CiApiBaseUrl = "CI_API_BASE_URL";
    public const string IoApiBaseUrl = "IO_API_BASE_URL";
    public const string SymmetricKey = "SYMMETRIC_KEY";
    public const string AppUserDataPath = "APP_USER_DATA_PATH";
    public const string AppLogsPath = "APP_LOGS_PATH";
    public const string AppSettingsJsonPath = "APP_SETTINGS_JSON_PATH";
    public const string AppVersion = "APP_VERSION";
    public const string AppRevision = "APP_REVISION";
    /// <summary>
    /// Only the two local API names carry the CI_TRANSFER_ prefix.
    /// </summary>
    public const string LocalApiPort = "CI_TRANSFER_LOCAL_API_PORT";
    public const string LocalApiAllowedOrigins = "CI_TRANSFER_LOCAL_API_ALLOWED_ORIGINS";
}

public interface IEnvironmentService
{
    string? GetEnvironmentVariable(string name, string? defaultValue = null);
}

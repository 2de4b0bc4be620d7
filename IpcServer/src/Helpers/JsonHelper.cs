using Newtonsoft.Json;

namespace IpcServer.Helpers;

/// <summary>
/// The JSON of the IPC messages: Newtonsoft defaults, as the request mapper reads them. Objects are
/// written as their runtime type, and references back to an object already written are skipped.
/// </summary>
public static class JsonHelper
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
    };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

    public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
}

/*
 * Turns a request type name and a JSON string into a MediatR request object. The constructor scans
 * its own assembly for non-abstract types that implement IBaseRequest and indexes them by short
 * name. MapRequest looks the name up and deserializes the JSON into that type with
 * Newtonsoft.Json.
 */
using System.Reflection;
using MediatR;
using Newtonsoft.Json;

namespace Application.Common.Mappings;

public class RequestTypeMapper : IRequestTypeMapper
{
    private readonly Dictionary<string, Type> _requestTypeMap;

    public RequestTypeMapper()
    {
        _requestTypeMap = LoadRequestTypeMappingDictionary();
    }

    public IBaseRequest MapRequest(string requestType, string requestJson)
    {
        // Names are matched exactly and case-sensitively, and an unknown name throws
        // ArgumentException.
        if (!_requestTypeMap.TryGetValue(requestType, out var type))
        {
            throw new ArgumentException($"Request type {requestType} not found.");
        }

        return (IBaseRequest)JsonConvert.DeserializeObject(requestJson, type);
    }

    private Dictionary<string, Type> LoadRequestTypeMappingDictionary()
    {
        var requestTypeMap = new Dictionary<string, Type>();
        var requestTypes = Assembly.GetAssembly(typeof(RequestTypeMapper)).GetTypes()
            .Where(t => t.GetInterfaces().Contains(typeof(IBaseRequest)) && !t.IsAbstract);

        foreach (var requestType in requestTypes)
        {
            // Keys are unqualified type names, so two request types with the same name in
            // different namespaces make Add throw and the constructor fail.
            requestTypeMap.Add(requestType.Name, requestType);
        }

        return requestTypeMap;
    }
}
